/*
 * Lists, downloads, uploads and deletes application versions kept in the bootstrapper's versions
 * folder. GetAllVersions merges the local versions with the server's 4.x versions and drops server
 * entries already present locally. DownloadVersion fetches a version zip with progress and
 * extracts it, falling back to a browser download through JS interop. UploadVersion extracts a
 * supplied zip into a folder named after the version.txt it contains. Every file path passes
 * through CombineInsideFolder, which rejects names that resolve outside the versions folder. The
 * server list is fetched server-side first, then through the browser if that call fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using ElneNia;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade
{
    public class UpgradeService : IUpgradeService
    {
        private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
        private readonly IDebugSettingsService _debugSettingsService;
        private readonly ICWHarLoggingFactory _harLoggingFactory;
        private readonly ILogger _logger;

        public UpgradeService(IBootstrapperSettingsService bootstrapperSettingsService, IDebugSettingsService debugSettingsService, ICWHarLoggingFactory harLoggingFactory, ILogger<IUpgradeService> logger)
        {
            _bootstrapperSettingsService = bootstrapperSettingsService;
            _debugSettingsService = debugSettingsService;
            _harLoggingFactory = harLoggingFactory;
            _logger = logger.GetLoggerOrDefault<IUpgradeService>();
            _logger.LogConstruction(this);
        }
        
        public async Task<List<VersionModel>> GetAllVersions(IJSRuntime jsRuntime)
        {
            var activeVersion = _bootstrapperSettingsService.GetActiveVersion();
            var localVersionNames = _bootstrapperSettingsService.GetAvailableVersions();
            // Local names are used as they stand; a version counts as active only when its name
            // equals the active version exactly.
            var localVersions = localVersionNames.Select(x => new VersionModel(x)
            {
                Active = activeVersion == x,
                Downloaded = true,
                Posted = _bootstrapperSettingsService.GetPostedDate(x)
            }).ToList();

            var serverVersions = await GetServerVersions(jsRuntime);
            var serverVersionModels = serverVersions.Select(x => new VersionModel("v" + x.Id)
            {
                Active = false,
                Downloaded = false,
                Posted = x.Posted,
                PatchFile = GetPatchFile(x)
            }).ToList();
            // Server entries already downloaded are removed, so each version appears once and
            // keeps its local state.
            serverVersionModels.RemoveAll(x => localVersionNames.Contains(x.Version));

            // The newest version comes first, ordered by the number VersionModel derives from the
            // name.
            return localVersions.Concat(serverVersionModels).OrderByDescending(x => x.SortVersion).ToList();
        }
    
        private string GetPatchFile(DLVersion dlVersion)
        {
            // Takes the first file whose name contains "patch" in any letter case, or null when
            // there is none.
            var patchFile = dlVersion.Files.FirstOrDefault(x => x.Name.ToLower().Contains("patch"));
            return patchFile?.Name;
        }

        public Task DeleteVersion(string version)
        {
            // A name that resolves outside the versions folder throws ArgumentException; a folder
            // that does not exist is a no-op.
            var filepath = CombineInsideFolder(_bootstrapperSettingsService.GetVersionsPath(), version);
            if (Directory.Exists(filepath))
            {
                Directory.Delete(filepath, true);
            }
            return Task.CompletedTask;
        }

        public string GetVersionDownloadURL(string version, string filename)
        {
            // First remove any preceding 'v' to the version number
            return $"https://updates.vendor.example/almefen/download/all/CW/{version.TrimStart('v')}/{filename}";
        }

        public async Task DownloadVersion(IJSRuntime jsRuntime, string version, string filename, HttpClientDownloadWithProgress.ProgressChangedHandler progressChangedHandler = null)
        {
            // The download is saved as "<filename>.zip" in the versions folder and extracted into
            // a folder named after the version.
            var file = filename + ".zip";
            var path = _bootstrapperSettingsService.GetVersionsPath();
            var versionFile = CombineInsideFolder(path, file);
            var versionDir = CombineInsideFolder(path, version);
            var url = GetVersionDownloadURL(version, filename);
            try
            {
                using (var client = new HttpClientDownloadWithProgress(url, versionFile))
                {
                    if (progressChangedHandler != null)
                    {
                        // The handler is attached before StartDownload so it receives every
                        // progress report.
                        client.ProgressChanged += progressChangedHandler;
                    }
                    await client.StartDownload();
                }
            
                // Now we unzip the file 
                try
                {
                    using (var zip = ZipFile.OpenRead(versionFile))
                    {
                        // Files already present in the version folder are overwritten.
                        zip.ExtractToDirectory(versionDir, true);
                    }

                    // The zip is removed only after a successful extraction.
                    File.Delete(versionFile);
                }
                catch (Exception ex)
                {
                    // The outer catch also receives this wrapped error, so an extraction failure
                    // also falls through to the browser download.
                    throw new Exception($"Error unzipping version {version}", ex);
                }
            }
            catch (Exception)
            {
                // Last resort will be to download from JS 
                try
                {
                    // Hands the download to the page's "triggerFileDownload" function; nothing is
                    // extracted on the server in this path.
                    await jsRuntime.InvokeVoidAsync("triggerFileDownload", file, url);    
                }
                catch (Exception ex)
                {
                    throw new Exception($"Error downloading version {version}", ex);
                }
            }

        }

        public void UploadVersion(Stream zipFile, string filename)
        {
            try
            {
                var path = _bootstrapperSettingsService.GetVersionsPath();
                var versionFile = CombineInsideFolder(path, filename + ".zip");
                zipFile.SaveToFile(versionFile);
                using (var zip = ZipFile.OpenRead(versionFile))
                {
                    var entry = zip.GetEntry("version.txt");
                    if (entry == null)
                    {
                        throw new Exception("Missing version file");
                    }

                    var version = entry.Open().ReadContents();
                    var versionDir = CombineInsideFolder(path, "v" + version);

                    zip.ExtractToDirectory(versionDir, true);
                }

                // Only reached after extraction succeeds; any failure above is rethrown wrapped
                // with the upload's file name.
                File.Delete(versionFile);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error unzipping {filename}", ex);
            }

        }

        private async Task<List<DLVersion>> GetServerVersions(IJSRuntime jsRuntime)
        {
            try
            {
                // The factory's logger name is set before its handler is created for this client.
                _harLoggingFactory.LoggerName = "AlmeFen";
                using var client = new HttpClient(_harLoggingFactory.GetDelegatingHandler(null));

                var response = await client.GetStringAsync(GetVersionCheckURL());
                try
                {
                    var productDetail = JsonConvert.DeserializeObject<DLProduct>(response);
                    // Only ids starting with "4." are kept; a null product or version list gives
                    // an empty list.
                    return productDetail?.Versions?.Where(v => v.Id.StartsWith("4.")).ToList() ?? new List<DLVersion>();
                }
                catch (Exception ex)
                {
                    // A parse failure here skips the browser fallback and ends in the empty list
                    // at the end of the method.
                    _logger.LogError(ex, "Error parsing AlmeFen response server-side");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calling AlmeFen server-side");

                // Try the client-side method.
                try
                {
                    // The same URL is read through the page's "getUrlData" function, and the
                    // result is turned back into text for parsing.
                    var response = await jsRuntime.InvokeAsync<object>("getUrlData", GetVersionCheckURL());
                    try
                    {
                        var productDetail = JsonConvert.DeserializeObject<DLProduct>(response?.ToString());
                        return productDetail?.Versions?.Where(v => v.Id.StartsWith("4.")).ToList() ?? new List<DLVersion>();
                    }
                    catch (Exception parseEx)
                    {
                        _logger.LogError(parseEx, "Error parsing AlmeFen response client-side");
                    }
                }
                catch (Exception ex2)
                {
                    _logger.LogError(ex2, "Error calling AlmeFen client-side");
                }

            }

            // Any failure ends here, so GetAllVersions then shows only the local versions.
            return new List<DLVersion>();
        }

        private static string CombineInsideFolder(string basePath, string name)
        {
            // An empty base path means the current directory.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            var fullPath = Path.GetFullPath(Path.Combine(fullBase, name ?? string.Empty));
            var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            // The trailing separator stops sibling folders from matching. With base
            // "C:\app\versions", the name "..\versions2\x" resolves outside and throws. A name
            // resolving to the base itself, such as ".", also fails, and the comparison ignores
            // letter case.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid version path '{name}'", nameof(name));
            }

            // Returns the plain combination with the caller's base path, not the normalised full
            // path that was checked.
            return Path.Combine(basePath ?? string.Empty, name);
        }

        private string GetVersionCheckURL()
        {
            // QA mode appends "/internal" to the details URL.
            return "https://updates.vendor.example/almefen/details/all/CW" + (_debugSettingsService.IsQAMode ? "/internal" : "");
        }
    }
}
