/*
 * Registers the Native plugin's contributions with the host: a plugin name, parameter editors, two
 * source report providers, three distributors and one export type. Each contribution is an info
 * record that pairs a settings or model type with the view that edits it. The host obtains a
 * service provider through CreateServiceProvider, which pulls three storage and audit services
 * from the host container. Saved or imported parameter values come back through
 * CreateParameterInstance and ImportParameterValue, which turn them into live list models and
 * return null for kinds they do not recognise. Each Get...Infos method builds a fresh list on
 * every call, so callers may modify what they receive.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem.UI;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack.UI;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode.UI;
using ElneNia.SoltaRo.Plugin.Native.Export;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn.UI;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network.UI;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Native.Plugin
{
    public class NativeFactoryProvider : IPluginFactory,
        IPluginFactoryDatasource,
        Common.Plugin.SourceReportProvider.IPluginFactorySourceReportProvider,
        IPluginFactoryDistributor,
        IPluginFactoryExport
    {
        /// <summary>
        /// Fixed name the host receives for this plugin.
        /// </summary>
        public string PluginName
        {
            get { return "Native"; }
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when a service is not registered. A
        /// host missing any of the three dependencies therefore fails here, not later when the
        /// plugin uses them. The logger is passed through unchanged.
        /// </summary>
        public IPluginServiceProvider CreateServiceProvider( IServiceProvider serviceProvider, ILogger logger )
        {
            return new NativeServiceProvider(serviceProvider.GetRequiredService<Common.Application.Storage.IWorkspaceLocator>(),
                serviceProvider.GetRequiredService<Common.Application.Storage.IRepositoryStorageService>(),
                serviceProvider.GetRequiredService<Common.Application.Audit.IAuditService>(),
                logger);
        }

        /// <summary>
        /// Offers two parameter editors. Each record pairs a display label with the Blazor view
        /// that edits the value and the live model type that holds it. The null second argument and
        /// the trailing false are the same for both entries.
        /// </summary>
        public List<PluginParameterInfo> GetPluginParameterInfos()
        {
            return new List<PluginParameterInfo>
            {
                new PluginParameterInfo( this, null,
                    "None",
                    typeof( ParameterEditorNoneView ),
                    typeof( NoneValueModel ), false ),

                new PluginParameterInfo( this, null,
                    "Text List",
                    typeof( ParameterEditorListView ),
                    typeof( ListValueModel ), false ),
            };
        }

        /// <summary>
        /// This plugin supplies no connection types, so it returns an empty list rather than null.
        /// </summary>
        public List<PluginConnectionInfo> GetPluginConnectionInfos()
        {
            return new List<PluginConnectionInfo>();
        }

        /// <summary>
        /// Each provider record links the settings class stored for that provider with its
        /// administration view and an icon. The built-in provider's icon is an image file name,
        /// while the network provider's is a Font Awesome class string.
        /// </summary>
        public List<Common.Plugin.SourceReportProvider.PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos()
        {
            List<Common.Plugin.SourceReportProvider.PluginSourceReportProviderInfo> results = new List<Common.Plugin.SourceReportProvider.PluginSourceReportProviderInfo>();
            results.Add( new Common.Plugin.SourceReportProvider.PluginSourceReportProviderInfo( this, typeof( BuiltInReportProviderSettings ), typeof( SourceReportProvider.BuiltIn.UI.BuiltInReportsView ), "soltaro.png" ) );
            results.Add( new Common.Plugin.SourceReportProvider.PluginSourceReportProviderInfo( this, typeof( NetworkReportProviderSettings ), typeof( SourceReportProvider.Network.UI.NetworkReportsView ), @"fa far fa-folder-tree" ) );
            return results;
        }

        /// <summary>
        /// No hosted services are added for this plugin.
        /// </summary>
        public void RegisterHostedServices( IServiceCollection services )
        {
        }

        /// <summary>
        /// Rebuilds a live model from its saved form by matching the concrete saved type:
        /// SaveListValueModel gives ListValueModel and SaveRepeaterListValueModel gives
        /// RepeaterListValueModel. Any other saved type, and null, fails both pattern checks and
        /// returns null, so callers must handle a missing result.
        /// </summary>
        public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
        {
            if(saveParameterValueModel is SaveListValueModel saveListValueModel)
            {
                return new ListValueModel(saveListValueModel);
            }
            else if (saveParameterValueModel is SaveRepeaterListValueModel saveRepeaterListValueModel)
            {
                return new RepeaterListValueModel(saveRepeaterListValueModel);
            }
            return null;
        }

        /// <summary>
        /// The type tag is compared case-sensitively with ==, so "static" or "List" returns null.
        /// Both recognised tags are parsed by ListValueModel.ParseImport. The work is synchronous
        /// and is wrapped in a completed Task to match the interface.
        /// </summary>
        public Task<IParameterValueModel> ImportParameterValue( IPluginServiceProviderHostRw pluginServiceProviderHost, string type, string value )
        {
            if(type == @"STATIC")
            {
                return Task.FromResult<IParameterValueModel>(ListValueModel.ParseImport(value));
            }
            else if (type == @"LIST")
            {
                return Task.FromResult<IParameterValueModel>(ListValueModel.ParseImport(value));
            }
            return Task.FromResult<IParameterValueModel>(null);
        }

        /// <summary>
        /// Each distributor declares one field, given as an internal key followed by its display
        /// label.
        /// </summary>
        public List<PluginDistributorInfo> GetPluginDistributorInfos()
        {
            List<ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.DistributorField> fileFields = new List<Common.Plugin.Distribution.Model.DistributorField>()
            {
                new Common.Plugin.Distribution.Model.DistributorField( "FileLocation", "Network Folder" ),
            };
            List<ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.DistributorField> slackFields = new List<Common.Plugin.Distribution.Model.DistributorField>()
            {
                new Common.Plugin.Distribution.Model.DistributorField( "SlackChannel", "Slack Channel" ),
            };
            List<ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model.DistributorField> memberFields = new List<Common.Plugin.Distribution.Model.DistributorField>()
            {
                new Common.Plugin.Distribution.Model.DistributorField( "MemberName", "Member Name" ),
            };
            // Each record takes the plugin, a distributor id, a display name, its fields, a
            // settings type, a settings view and an icon. The final flag is true only for Slack.
            return new List<PluginDistributorInfo>
            {
                new PluginDistributorInfo( this, "file", "Network Folder", fileFields, typeof( FileShareDistributorSettings ), typeof( FileSettingsView ), @"fa far fa-folder-tree", false ),
                new PluginDistributorInfo( this, "slack", "Slack", slackFields, typeof( SlackDistributorSettings ), typeof( SlackSettingsView ), @"fa far fa-folder-tree", true ),
                new PluginDistributorInfo( this, "testmode", "Test Mode", memberFields, typeof( TestDistributorSettings ), typeof( TestSettingsView ), @"fa far fa-folder-tree", false ),
            };
        }

        /// <summary>
        /// The export id is taken from the ExportFileService.ExportId constant, so this record and
        /// that service share one identifier.
        /// </summary>
        public List<PluginExportInfo> GetPluginExportInfos()
        {
            return new List<PluginExportInfo>
            {
                new PluginExportInfo(this, ExportFileService.ExportId, "Excel/CSV File",typeof(ExportFileView))
            };
        }
    }
}
