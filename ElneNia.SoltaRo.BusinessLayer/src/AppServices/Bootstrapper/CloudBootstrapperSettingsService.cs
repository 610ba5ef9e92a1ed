using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using static ElneNia.Utils.Static.Logging.ContextualLoggerUtils;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper
{
    public class CloudBootstrapperSettingsService : IBootstrapperSettingsService
    {
        private readonly ILogger<IBootstrapperSettingsService> _logger;

        public BootstrapperSettings Settings { get; }


        public CloudBootstrapperSettingsService(ILogger<IBootstrapperSettingsService> logger = null)
        {
            _logger = LogUtils.GetLoggerOrDefault(logger);
            // Fixed in-memory settings with no backing file, so nothing is ever loaded or saved.
            Settings = new BootstrapperSettings()
            {
                ActiveVersion = string.Empty,
                RepositoryPath = string.Empty,
                AvailableRepoPaths = [],
                ListenPortNumber = 0,
                CertificateFile = string.Empty,
                UnencryptedCertificatePassword = string.Empty,
                UseSSL = false,
                Filename = string.Empty
            };
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Callers in cloud mode must not ask for filesystem paths. This method and the other path
        /// methods throw.
        /// </summary>
        public string GetInstallPath()
        {
            throw new NotImplementedException("Method not valid for cloud operation");
        }

        public string GetVersionsPath()
        {
            throw new NotImplementedException("Method not valid for cloud operation");
        }
        public string GetEffectiveRepositoryPath()
        {
            throw new NotImplementedException("Method not valid for cloud operation");
        }
        public List<string> GetAvailableVersions()
        {
            // Intentional to maintain consistency wtih other methods
            return new List<string>();
        }

        public DateTime GetPostedDate(string versionName)
        {
            throw new NotImplementedException("Method not valid for cloud operation");
        }

        /// <summary>
        /// Empty string stands for no active version, where the local service would return a folder
        /// name.
        /// </summary>
        public string GetActiveVersion()
        {
            return string.Empty;
        }

        public SslCertificateService GetCertificateService()
        {
            throw new NotImplementedException("Method not valid for cloud operation");
        }

        /// <summary>
        /// Throws without a message, unlike the other members of this class.
        /// </summary>
        public void LoadFrom(string json)
        {
            throw new NotImplementedException();
        }
    }
}
