using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;

/// <summary>
///     Manages and validates cloud configuration settings
/// </summary>
public class CloudConfiguration : ICloudConfiguration
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    /// <summary>
    ///     Initializes a new instance of the CloudConfiguration class
    /// </summary>
    /// <param name="configuration">Configuration</param>
    /// <param name="logger">Logger</param>
    public CloudConfiguration(IConfiguration configuration, ILogger<ICloudConfiguration> logger = null)
    {
        // Valid until the check below finds an empty string property.
        ConfigurationValid = true;
        _configuration = configuration;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        
        
        // Each value is read from ConnectionStrings under the property's own name, so renaming a
        // property changes which key is read.
        EventServiceEndpoint = _configuration.GetConnectionString(nameof(EventServiceEndpoint));
        EventServiceStatusHub = _configuration.GetConnectionString(nameof(EventServiceStatusHub));
        KeyVaultEndpoint = _configuration.GetConnectionString(nameof(KeyVaultEndpoint));
        BlobStorageEndpoint = _configuration.GetConnectionString(nameof(BlobStorageEndpoint));
        QueueStorageEndpoint = _configuration.GetConnectionString(nameof(QueueStorageEndpoint));
        SoltaRoTenantId = _configuration.GetConnectionString(nameof(SoltaRoTenantId));
        ApplicationId = _configuration.GetConnectionString(nameof(ApplicationId));
        
        
        // Read from the configuration root, not from ConnectionStrings.
        AspNetCoreEnvironment = _configuration.GetSection("ASPNETCORE_ENVIRONMENT").Value;

		var configurationValues = new Dictionary<string, string>();
		// Every public string property becomes required, including ones added later. ErrorDetails
		// is skipped because it is still unset here and would always fail.
		foreach (PropertyInfo prop in GetType().GetProperties())
		{
			if (prop.Name == nameof(ErrorDetails) || prop.PropertyType != typeof(string))
			{
				continue;
			}
            
            var value = prop.GetValue(this)?.ToString();
			// Only lengths are logged, never values. A 30-character endpoint logs "30", and a
			// missing one logs "0".
			configurationValues[prop.Name] = value?.Length.ToString() ?? "0";
			if (string.IsNullOrEmpty(value))
			{
				ConfigurationValid = false;
				// Each missing property overwrites the message, so only the last one is named.
				ErrorDetails = "Missing configuration for '" + prop.Name + "'";
			}
		}
		_logger.LogConstruction(this, configurationValues);


    }
    

    /// <summary>
    ///     Gets or sets the event service endpoint URL
    /// </summary>
    public string EventServiceEndpoint { get; set; }

    /// <summary>
    ///     Gets or sets the event service status hub URL
    /// </summary>
    public string EventServiceStatusHub { get; set; }

    /// <summary>
    ///     Gets or sets the key vault endpoint URL
    /// </summary>
    public string KeyVaultEndpoint { get; set; }

    /// <summary>
    ///     Gets or sets the blob storage endpoint URL
    /// </summary>
    public string BlobStorageEndpoint { get; set; }

    /// <summary>
    ///     Gets or sets the queue storage endpoint URL
    /// </summary>
    public string QueueStorageEndpoint { get; set; }

    /// <summary>
    ///     Gets or sets the SoltaRo tenant ID
    /// </summary>
    public string SoltaRoTenantId { get; set; }

    /// <summary>
    ///     Gets or sets the application ID
    /// </summary>
    public string ApplicationId { get; set; }

    /// <summary>
    ///     Gets or sets the ASP.NET Core environment
    /// </summary>
    public string AspNetCoreEnvironment { get; set; }

    /// <summary>
    ///     Gets or sets whether the configuration is valid
    /// </summary>
    public bool ConfigurationValid { get; set; }

    /// <summary>
    ///     Gets or sets error details for configuration issues
    /// </summary>
    public string ErrorDetails { get; set; }

    /// <summary>
    ///     Gets an app setting value from Azure configuration
    /// </summary>
    /// <param name="sectionName">Section name</param>
    /// <param name="settingName">Setting name</param>
    /// <param name="defaultValue">Default value if setting not found</param>
    /// <returns>App setting value or default value</returns>
    public string GetAppSetting(string sectionName, string settingName, string defaultValue = null)
    {
        // Key form is "AppSetting:{section}:{setting}". defaultValue is returned when no value is
        // set.
        return _configuration.GetSection($"AppSetting:{sectionName}:{settingName}")?.Value ?? defaultValue;
    }
}
