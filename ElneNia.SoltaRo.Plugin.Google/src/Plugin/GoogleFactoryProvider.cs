/*
 * Plug-in entry point that names the Google plug-in, hands the host its service provider, and
 * describes one Google Drive distributor and one Google Drive report source. Both share the same
 * icon.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets.UI;
using ElneNia.SoltaRo.Plugin.Google.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Google.SourceReportProvider.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Google.Plugin;

/// <summary>
/// Registers the Google Drive distributor and the Google Drive report source.
/// </summary>
public class GoogleFactoryProvider : IPluginFactory, IPluginFactoryDistributor, IPluginFactorySourceReportProvider
{
    public string PluginName => "Google";

    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
    {
        // The host's service provider is not passed on; the Google service provider needs only the
        // logger.
        return new GoogleServiceProvider(logger);
    }

    /// <summary>
    /// Left empty because the plug-in runs no background services.
    /// </summary>
    public void RegisterHostedServices(IServiceCollection services)
    {
    }

    public List<PluginDistributorInfo> GetPluginDistributorInfos()
    {
        // The single extra field the distributor shows, with "EmailTo" as its key and "Impersonate
        // Email" as its label.
        var fields = new List<DistributorField> { new("EmailTo", "Impersonate Email") };
        return new List<PluginDistributorInfo>
        {
            new(this, SheetsDistributor.DistributorID, SheetsDistributor.DistributorName, fields, typeof(SheetsDistributorSettings), typeof(GoogleDriveSettingsView), "googledrive.png", false)
        };
    }

    /// <summary>
    /// The settings type and view declared here are the ones GoogleServiceProvider matches when it
    /// builds a report provider.
    /// </summary>
    public List<PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos()
    {
        return new List<PluginSourceReportProviderInfo>
        {
            new(this, typeof(GoogleDriveReportProviderSettings), typeof(GoogleDriveReportsView), "googledrive.png")
        };
    }
}
