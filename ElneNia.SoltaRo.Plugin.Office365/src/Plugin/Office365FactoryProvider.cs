/*
 * Connects the host's plug-in system to Microsoft 365. It describes three distributors (e-mail,
 * Teams and SharePoint) and one SharePoint report source. Each description ties a settings type to
 * the view that edits it and to an icon. It then creates the Office365ServiceProvider that later
 * turns saved settings of those types into working objects. Every object it creates shares the one
 * Microsoft 365 service factory taken from the host's container.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email.UI;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint.UI;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams.UI;
using ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Office365.Plugin;

/// <summary>
/// Registers the e-mail, Teams and SharePoint distributors and the SharePoint report source.
/// </summary>
public class Office365FactoryProvider : IPluginFactory, IPluginFactoryDistributor, IPluginFactorySourceReportProvider
{
    /// <summary>
    /// Identifies this plug-in to the host and is the same for every instance.
    /// </summary>
    public string PluginName => "Office365";

    /// <summary>
    /// The Microsoft 365 sign-in is resolved here, so a host without it fails when the service
    /// provider is created.
    /// </summary>
    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
    {
        return new Office365ServiceProvider(serviceProvider.GetRequiredService<IOffice365ServiceFactory>(), logger);
    }

    /// <summary>
    /// The plug-in adds no hosted services, so nothing of its own runs in the background.
    /// </summary>
    public void RegisterHostedServices(IServiceCollection services)
    {
    }

    /// <summary>
    /// A new list is built on every call. Each entry passes this factory, the distributor's id and
    /// name, its contact fields, and the settings type and view the host shows for it.
    /// </summary>
    public List<PluginDistributorInfo> GetPluginDistributorInfos()
    {
        // A contact's fields keep the keys that the upgrade of earlier versions' recipients writes.
        var emailFields = new List<DistributorField> { new("EmailAddress", "Email Address") };
        var teamsFields = new List<DistributorField> { new("EmailTo", "Teams User or Channel") };
        var sharePointFields = new List<DistributorField> { new("SharepointFolder", "SharePoint Folder") };
        return new List<PluginDistributorInfo>
        {
            new(this, EmailDistributor.DistributorID, EmailDistributor.DistributorName, emailFields, typeof(EmailDistributorSettings), typeof(EmailSettingsView), @"fa far fa-envelope", false),
            new(this, TeamsDistributor.DistributorID, TeamsDistributor.DistributorName, teamsFields, typeof(TeamsDistributorSettings), typeof(TeamsSettingsView), "teams.png", false),
            new(this, SharePointDistributor.DistributorID, SharePointDistributor.DistributorName, sharePointFields, typeof(SharePointDistributorSettings), typeof(SharePointSettingsView), "sharepoint.png", false),
        };
    }

    public List<PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos()
    {
        // SharePoint is the only report source, and it reuses the SharePoint icon of the
        // distributor list.
        return new List<PluginSourceReportProviderInfo>
        {
            new(this, typeof(SharePointReportProviderSettings), typeof(SharePointReportsView), "sharepoint.png")
        };
    }
}
