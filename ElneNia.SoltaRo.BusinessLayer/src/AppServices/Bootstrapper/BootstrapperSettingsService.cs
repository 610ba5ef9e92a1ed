/*
 * Local install settings, read from settings.json in the install folder. Version folders under
 * "Versions" are listed, dated and resolved to the active version. A stale active version is
 * corrected and saved back. The repository path and the SSL certificate service are derived from
 * the same settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper
{
    public class BootstrapperSettingsService : IBootstrapperSettingsService
    {
        private readonly string _installPath;
        public BootstrapperSettings Settings { get; private set; }

        /// <summary>
        /// Reads settings.json at construction, so the file is loaded before any other member is
        /// used.
        /// </summary>
        public BootstrapperSettingsService(string installPath)
        {
            _installPath = installPath;
            var settingsFilename = Path.Combine(_installPath, "settings.json");
            Settings = BootstrapperSettings.LoadFromFile(settingsFilename);
        }

        /// <summary>
        /// Filename is reset after deserializing so that the new settings still belong to the
        /// install folder's settings.json.
        /// </summary>
        public void LoadFrom(string json)
        {
            Settings = Newtonsoft.Json.JsonConvert.DeserializeObject<BootstrapperSettings>(json);
            Settings.Filename = Path.Combine(_installPath, "settings.json");
        }

        public string GetInstallPath()
        {
            return _installPath;
        }

        /// <summary>
        /// Creates the Versions folder on first use, so the directory listings below never fail on
        /// a missing folder.
        /// </summary>
        public string GetVersionsPath()
        {
            var path = Path.Combine(_installPath, "Versions");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// A configured repository path wins. Otherwise the default is the Repository folder under
        /// the install path.
        /// </summary>
        public string GetEffectiveRepositoryPath()
        {
            if (!string.IsNullOrEmpty(Settings.RepositoryPath))
            {
                return Settings.RepositoryPath;
            }
            return Path.Combine(_installPath, "Repository");

        }
        /// <summary>
        /// Only subfolders whose names start with "v4" count as versions.
        /// </summary>
        public List<string> GetAvailableVersions()
        {
            return new DirectoryInfo(GetVersionsPath()).GetDirectories().Where(x => x.Name.StartsWith("v4")).Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Dates a version by the last write time of its WebApp executable. DateTime.MinValue means
        /// the executable is absent.
        /// </summary>
        public DateTime GetPostedDate(string versionName)
        {
            var file = Path.Combine(GetVersionsPath(), versionName, "ElneNia.SoltaRo.WebApp.exe");
            if (System.IO.File.Exists(file))
            {
                var pathInfo = new FileInfo(file);
                return pathInfo.LastWriteTime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the configured version while its folder exists. Otherwise it picks the v4 folder
        /// with the latest LastWriteTimeUtc and saves it as the active version. For example, if
        /// "v4.2" is configured but deleted and "v4.1" remains, "v4.1" is returned and saved. With
        /// no v4 folders at all the result is null, and null is also saved when it differs from the
        /// setting.
        /// </summary>
        public string GetActiveVersion()
        {
            var versionPath = GetVersionsPath();
            if (!string.IsNullOrEmpty(Settings.ActiveVersion))
            {
                // check that versions exists
                var path = Path.Combine(versionPath, Settings.ActiveVersion);
                if (Directory.Exists(path))
                {
                    return Settings.ActiveVersion;
                }
            }
            var version = new DirectoryInfo(versionPath).GetDirectories().Where(x => x.Name.StartsWith("v4")).MaxBy(d => d.LastWriteTimeUtc)?.Name;
            if (version != Settings.ActiveVersion)
            {
                Settings.ActiveVersion = version;
                Settings.Save();
            }
            return version;
        }

        /// <summary>
        /// A new service is built from the current settings on each call.
        /// </summary>
        public SslCertificateService GetCertificateService()
        {
            return new SslCertificateService(Settings.UseSSL, Settings.CertificateFile, Settings.UnencryptedCertificatePassword);
        }
    }
}
