/*
 * Registers the read-write variant of the IBM Planning Analytics plugin with the host.
 * CreateServiceProvider pulls the datasource repository and the logging factory out of the host
 * container to build a TM1ServiceProviderRw. The descriptor methods return newly built lists that
 * link each parameter, connection, report provider and export kind to its view and model types.
 * Persisted parameter values are rebuilt by CreateParameterInstance and text imports are parsed by
 * ImportParameterValue. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Work.Progress;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Export;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.UI;

namespace ElneNia.SoltaRo.Plugin.TM1.Plugin;

/// <summary>
/// This is the same as TM1FactoryProvider, but it uses TM1StoredConnection and TM1ServiceProviderRw
/// and also declares the source report provider and export interfaces.
/// </summary>
public class TM1FactoryProviderRw : IPluginFactory, IPluginFactoryDatasource, IPluginFactorySourceReportProvider, IPluginFactoryExport
{
    /// <summary>
    /// Matches TM1FactoryProvider.PluginName and is also the label passed for the connection entry
    /// below.
    /// </summary>
    public string PluginName => "IBM Planning Analytics";

    /// <summary>
    /// GetRequiredService throws if either the repository service or the logging factory is
    /// unregistered, so both must be in the container; each call returns a new
    /// TM1ServiceProviderRw.
    /// </summary>
    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
    {
        return new TM1ServiceProviderRw(
            serviceProvider.GetRequiredService<IDatasourceRepositoryService>(), logger,
            serviceProvider.GetRequiredService<ICWHarLoggingFactory>());
    }

    /// <summary>
    /// The four model types here are the ones CreateParameterInstance handles; a saved value whose
    /// model has no branch there comes back as null.
    /// </summary>
    public List<PluginParameterInfo> GetPluginParameterInfos()
    {
        // Every parameter type is bound to TM1StoredConnection, so the same editors serve the
        // non-impersonating connection.
        return new List<PluginParameterInfo>()
        {
            new PluginParameterInfo(this, typeof(TM1StoredConnection),
                "Planning Analytics Dimension", typeof(ParameterEditorPADimensionView),
                typeof(PADimensionValueModel)),
            new PluginParameterInfo(this, typeof(TM1StoredConnection),
                "Planning Analytics MDX Query", typeof(ParameterEditorMDXQueryView),
                typeof(MDXValueModel)),
            new PluginParameterInfo(this, typeof(TM1StoredConnection),
                "Planning Analytics MDX Repeater", typeof(ParameterEditorMDXRepeaterView),
                typeof(MDXRepeaterValueModel), isRepeater: true),
            new PluginParameterInfo(this, typeof(TM1StoredConnection),
                "Planning Analytics Subset", typeof(ParameterEditorSubsetView),
                typeof(SubsetValueModel)),
        };
    }

    public List<PluginConnectionInfo> GetPluginConnectionInfos()
    {
        // Exactly one connection kind, the non-impersonating TM1StoredConnection, which matches
        // the type every parameter entry above is bound to.
        var list = new List<PluginConnectionInfo>()
        {
            new PluginConnectionInfo(this, PluginName, typeof(TM1StoredConnection),
                typeof(PaConnectionView), "ibm.png")
        };
        return list;
    }

    public List<PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos()
    {
        // Report provider descriptor for the IPluginFactorySourceReportProvider interface this
        // class declares; its settings and view types are the same as in TM1FactoryProvider.
        var list = new List<PluginSourceReportProviderInfo>()
        {
            new PluginSourceReportProviderInfo(this, typeof(AppFolderReportProviderSettings),
                typeof(AppFolderReportsView), "ibm.png"),
        };
        return list;
    }

    /// <summary>
    /// No hosted services are registered.
    /// </summary>
    public void RegisterHostedServices(IServiceCollection services)
    {

    }

    /// <summary>
    /// Maps each saved model back to its live model by runtime type. Any other type yields null.
    /// </summary>
    public IParameterValueModel? CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
    {
        // Type patterns never match null, so a null argument passes every check and the method
        // returns null.
        if(saveParameterValueModel is SaveSubsetValueModel saveSubsetValue)
        {
            return new SubsetValueModel(saveSubsetValue);
        }
        if (saveParameterValueModel is SaveMDXValueModel saveMdxValue)
        {
            return new MDXValueModel(saveMdxValue);
        }
        if (saveParameterValueModel is SavePADimensionValueModel saveDimValue)
        {
            return new PADimensionValueModel(saveDimValue);
        }
        if(saveParameterValueModel is SaveMDXRepeaterValueModel saveMdxRepeaterValue)
        {
            return new MDXRepeaterValueModel(saveMdxRepeaterValue);
        }
        // Reached by any save model outside the four handled types, so callers must be ready for a
        // null result.
        return null;
    }

    /// <summary>
    /// Only SUBSET, MDX and PADIM are importable, and the type match is case-sensitive. MDX
    /// repeater values cannot be imported here.
    /// </summary>
    public Task<IParameterValueModel?> ImportParameterValue(IPluginServiceProviderHostRw pluginServiceProviderHost,
        string type, string value)
    {
        // Matching is ordinal: "PADIM" is accepted but "PaDim" is not, and a null type matches no
        // branch.
        if (type == "SUBSET")
        {
            // The result of ParseImport is wrapped with Task.FromResult and nothing is awaited, so
            // parsing errors surface as exceptions from this call, not from the returned Task.
            return Task.FromResult<IParameterValueModel?>(SubsetValueModel.ParseImport(value));
        }
        if (type == "MDX")
        {
            return Task.FromResult<IParameterValueModel?>(MDXValueModel.ParseImport(value));
        }
        if (type == "PADIM")
        {
            return Task.FromResult<IParameterValueModel?>(PADimensionValueModel.ParseImport(value));
        }

        // An unknown type yields a completed Task holding null.
        return Task.FromResult<IParameterValueModel?>(null);
    }

    /// <summary>
    /// Serves the IPluginFactoryExport interface with one export kind, whose view is
    /// ExportTm1CubeView.
    /// </summary>
    public List<PluginExportInfo> GetPluginExportInfos()
    {
        // The export id comes from ExportTm1CubeService, so the id stays in step with that
        // service.
        return new List<PluginExportInfo>() {
            new PluginExportInfo(this, ExportTm1CubeService.ExportId, "Planning Analytics Cube",
                typeof(ExportTm1CubeView))
        };
    }
}
