/*
 * Builds the entries of the administration navigation tree, each with an id, a display name, an
 * icon, an optional editor component type and the parameters passed to that component. The base
 * class sets icons for a fixed set of built-in page ids. Subclasses wrap a stored datasource
 * connection, a distributor's settings or a report provider's settings. Each subclass builds its
 * id from a prefix plus the item's own id. It asks the plugin registry for that item's editor
 * component and image, and reports the wrapped settings' Enabled flag. Container entries group
 * children through Items and can carry a callback for creating a new child.
 */
using ElneNia.SoltaRo.Framework.Data.Plugin.Data.Tables.RuntimeData;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Model;

public class AdminNavigation
{
    public AdminNavigation(string id, string name, Type? componentType, string? typeTitle = null)
    {
        Id = id;
        Name = name;
        ComponentType = componentType;
        TypeTitle = typeTitle;

        // Only these seven ids get an icon here, compared case-sensitively; any other id leaves
        // Image null unless a subclass assigns it afterwards.
        if (id == "authentication")
        {
            Image = "fa far fa-user-lock";
        }
        if (id == "serverSettings")
        {
            Image = "fa far fa-cogs";
        }
        if (id == "softwareVersions")
        {
            Image = "fa far fa-code-branch";
        }
        if (id == "soltaroApi")
        {
            Image = "fa far fa-network-wired";
        }
        if (id == "microsoft365")
        {
            Image = "fa far fa-cloud";
        }
        if (id == "auditLog")
        {
            Image = "fa far fa-file-invoice";
        }
        if (id == "soltaRoConfig")
        {
            Image = "fa far fa-cubes";
        }
    }

    /// <summary>
    /// HasChildren is computed from this list on each read, so adding to Items is enough to make an
    /// entry a parent.
    /// </summary>
    public List<AdminNavigation> Items { get; set; } = new List<AdminNavigation>();
    public string Id { get; }
    public string Name { get; }
    public string TypeTitle { get; }
    /// <summary>
    /// Protected setter so subclass constructors can replace the icon after the base constructor
    /// has run.
    /// </summary>
    public string? Image { get; protected set; }
    public bool HasChildren => Items.Count > 0;
    public bool HasDelete { get; set; } = false;

    public Type? ComponentType { get; set; }
    public Dictionary<string, object?>? ComponentParameters { get; set; }

    /// <summary>
    /// The base entry always reports enabled; the wrapping subclasses return their settings'
    /// Enabled flag, or false when those settings are null.
    /// </summary>
    public virtual bool GetEnabled()
    {
        return true;
    }
}

public class ContainerAdminNavigation : AdminNavigation
{
    /// <summary>
    /// The base call passes no component type; assigning ComponentType afterwards means the entry
    /// ends up with the type passed here, which may itself be null.
    /// </summary>
    public ContainerAdminNavigation(string id, string name, Func<Task>? onNewTask = null, Type? componentType = null)
        : base(id, name, null)
    {
        OnNewTask = onNewTask;
        ComponentType = componentType;
    }

    public Func<Task>? OnNewTask { get; }
}

public class DatasourceAdminNavigation : AdminNavigation
{
    /// <summary>
    /// Builds the navigation id from the connection id, e.g. an Id that formats as 42 gives
    /// "datasourceItem_42".
    /// </summary>
    public static string CreateId(IDatasourceConnection storedConnection) => "datasourceItem_" + storedConnection.Id;

    public IDatasourceConnection StoredConnection { get; }

    /// <summary>
    /// Matches on the connection's exact runtime type, so the first registered plugin info for that
    /// type wins; with no match the entry has no editor component.
    /// </summary>
    private static Type? GetComponentType(IDatasourceConnection storedConnection)
    {
        var typeItem = PluginFactoryService.GetPluginConnectionInfos()
            .FirstOrDefault(x => x.StoredConnectionType == storedConnection.GetType());

        return typeItem?.StoredConnectionEditorType;
    }

    public override bool GetEnabled() => StoredConnection?.Enabled ?? false;

    /// <summary>
    /// The static helpers run before the base constructor, because the id and editor type must
    /// exist when it is called.
    /// </summary>
    public DatasourceAdminNavigation(IDatasourceConnection storedConnection)
        : base(
            CreateId(storedConnection),
            storedConnection.FriendlyName,
            GetComponentType(storedConnection),
            storedConnection.ConnectionTypeName)
    {
        StoredConnection = storedConnection;
        HasDelete = false;
        // Keyed with nameof so the key follows the editor's ConnectionId parameter name if that
        // property is renamed.
        ComponentParameters = new Dictionary<string, object?>
        {
            { nameof(ComponentItems.DataSourceItem.ConnectionId), storedConnection.Id }
        };
        // Repeats the registry lookup to take the plugin's image; Image becomes null when no
        // plugin info matches.
        var providerItem = PluginFactoryService.GetPluginConnectionInfos()
            .FirstOrDefault(x => x.StoredConnectionType == storedConnection.GetType());

        Image = providerItem?.ImageName;
    }
}

public class DistributorAdminNavigation : AdminNavigation
{
    /// <summary>
    /// Same id scheme with a different prefix, e.g. DistributorID 7 gives "distributorItem_7".
    /// </summary>
    public static string CreateId(IDistributorSettings distributorSettings) => "distributorItem_" + distributorSettings.DistributorID;

    public IDistributorSettings DistributorSettings { get; }

    /// <summary>
    /// Distributors are matched by id rather than by settings type; the first plugin info with an
    /// equal DistributionId supplies the editor.
    /// </summary>
    private static Type? GetComponentType(IDistributorSettings distributorSettings)
    {
        var typeItem = PluginFactoryService.GetPluginDistributionInfos()
            .FirstOrDefault(x => x.DistributionId == distributorSettings.DistributorID);

        return typeItem?.DistributorEditorType;
    }

    public override bool GetEnabled() => DistributorSettings?.Enabled ?? false;

    public DistributorAdminNavigation(IDistributorSettings distributorSettings)
        : base(
            CreateId(distributorSettings),
            distributorSettings.DistributorName,
            GetComponentType(distributorSettings))
    {
        DistributorSettings = distributorSettings;
        HasDelete = false;
        ComponentParameters = new Dictionary<string, object?>
        {
            { nameof(DistributionsItem.DistributorId), DistributorSettings.DistributorID }
        };
        // Image comes from the same id match; it stays null when no distribution plugin has this
        // id.
        var providerItem = PluginFactoryService.GetPluginDistributionInfos()
            .FirstOrDefault(x => x.DistributionId == DistributorSettings.DistributorID);

        Image = providerItem?.ImageName;
    }
}

public class ReportProviderAdminNavigation : AdminNavigation
{
    public static string CreateId(ISourceReportProviderSettings providerSettings) => "reportProviderItem_" + providerSettings.ProviderInstanceID;

    public ISourceReportProviderSettings ProviderSettings { get; }

    private static Type? GetComponentType(ISourceReportProviderSettings providerSettings)
    {
        var typeItem = PluginFactoryService.GetPluginSourceReportProviderInfos()
            .FirstOrDefault(x => x.ProviderSettingsType == providerSettings.GetType());

        return typeItem?.ProviderSettingsEditorType;
    }

    public override bool GetEnabled() => ProviderSettings?.Enabled ?? false;

    /// <summary>
    /// Title comes from RootDisplayName, and the provider type's display name goes to TypeTitle.
    /// </summary>
    public ReportProviderAdminNavigation(ISourceReportProviderSettings providerSettings)
        : base(
            CreateId(providerSettings),
            providerSettings.RootDisplayName,
            GetComponentType(providerSettings),
            providerSettings.ProviderTypeDisplayName)
    {
        ProviderSettings = providerSettings;
        // Of the three plugin-backed entry kinds, only report provider entries are marked
        // deletable.
        HasDelete = true;

        ComponentParameters = new Dictionary<string, object?>
         {
             { nameof(ComponentItems.ReportProvidersItem.InstanceId), ProviderSettings.ProviderInstanceID }
         };
        var providerItem = PluginFactoryService.GetPluginSourceReportProviderInfos()
            .FirstOrDefault(x => x.ProviderSettingsType == providerSettings.GetType());

        Image = providerItem?.ImageName;
    }
}
