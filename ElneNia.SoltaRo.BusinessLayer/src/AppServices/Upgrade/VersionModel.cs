/*
 * Describes one application version for display and drives its download. The constructor parses a
 * name of four dot-separated parts: the third part sets the build type, and the others form
 * SortVersion. A name with any other number of parts gets no Type and a SortVersion of 0.
 * DownloadVersion reports progress through the upgrade service's callback and always resets the
 * progress state afterwards.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade
{
    public class VersionModel
    {
        public string Version { get; }
        public string Type { get; }
        public bool Active { get; set; }
        public bool Downloaded { get; set; }
        public int SortVersion { get; set; }
        public bool IsOfficialBuild { get; set; }
        public bool IsPreviewBuild { get; set; }
        public string PatchFile { get; set; }
        public DateTime Posted { get; set; }
        public bool ShowProgress { get; set; }
        public double ProgressValue { get; set; }

        public VersionModel(string versionNumber)
        {
            Version = versionNumber;
            var parts = Version.Split('.');
            if (parts.Length == 4)
            {
                if (parts[2] == "0")
                {
                    Type = "Official";
                    IsOfficialBuild = true;
                }

                if (parts[2] == "1")
                {
                    Type = "Preview";
                    IsPreviewBuild = true;
                }

                if (parts[2] == "2")
                {
                    Type = "Internal";
                }

                SortVersion = (100000 * GetIntOrDefault(parts[0], 5)) + (10000 * GetIntOrDefault(parts[1], 0)) + GetIntOrDefault(parts[3], 0);
            }
        }

        public async Task DownloadVersion(IJSRuntime jsRuntime, IUpgradeService upgradeService, Action stateHasChanged)
        {
            try
            {
                ProgressValue = 0;
                ShowProgress = true;
                await upgradeService.DownloadVersion(jsRuntime, Version, PatchFile, (total, received, percentage) =>
                {
                    if (percentage != null)
                    {
                        // Percentage is only applied when known; the UI refresh runs on every
                        // report either way.
                        ProgressValue = (double)percentage;
                    }

                    stateHasChanged?.Invoke();
                });
            }
            finally
            {
                // The progress state is reset even when the download throws; the exception still
                // reaches the caller.
                ShowProgress = false;
                ProgressValue = 0;
            }
        }

        private static int GetIntOrDefault(string value, int defaultValue)
        {
            var retVal = 0;
            if (int.TryParse(value, out retVal))
            {
                return retVal;
            }

            return defaultValue;
        }
    }
}
