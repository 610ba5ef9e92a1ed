using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    /// <summary>
    /// Cloud-specific configuration objects.
    /// </summary>
    public interface ICloudConfiguration
    {
        /// <summary>
        /// The Web Pub Sub Service endpoint.
        /// </summary>
        string? EventServiceEndpoint { get; set; }

        /// <summary>
        /// The Web Pub Sub Service status hub.
        /// </summary>
        string? EventServiceStatusHub { get; set; }

        /// <summary>
        /// The Key Vault Service endpoint.
        /// </summary>
        string? KeyVaultEndpoint { get; set; }

        /// <summary>
        /// The Blob Storage Service endpoint.
        /// </summary>
        string? BlobStorageEndpoint { get; set; }

        /// <summary>
        /// The tenant identifier.
        /// </summary>
        string? SoltaRoTenantId { get; set; }

        /// <summary>
        /// The Queue Storage Service endpoint.
        /// </summary>
        string? QueueStorageEndpoint { get; set; }

        /// <summary>
        /// The application identifier.
        /// </summary>
        string? ApplicationId { get; set; }

        /// <summary>
        /// The ASPNETCORE_ENVIRONMENT setting for the application.
        /// </summary>
        string? AspNetCoreEnvironment { get; set; }

        /// <summary>
        /// Flag indicating the configuration is valid.
        /// </summary>
        bool ConfigurationValid { get; set; }

        /// <summary>
        /// The error details.
        /// </summary>
        string? ErrorDetails { get; set; }

        /// <summary>
        /// Returns an application settings value based on settings section and name.
        /// </summary>
        /// <param name="sectionName">The name of the application settings section holding the setting value.</param>
        /// <param name="settingName">The name of the application setting.</param>
        /// <param name="defaultValue">A default value for the application setting.</param>
        string? GetAppSetting(string sectionName, string settingName, string? defaultValue = null);
    }
}
