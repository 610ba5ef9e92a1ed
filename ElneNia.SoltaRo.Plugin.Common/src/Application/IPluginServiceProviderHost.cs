using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application;

/// <summary>
/// Gives access to the service providers of all registered plugins and asks them in turn to
/// create report providers, export providers and distributors. Dispose drops the providers.
/// </summary>
public interface IPluginServiceProviderHost : IDisposable
{
    ConnectionTypeEnum ApiConnectionType { get; set; }
    T GetPluginServiceProvider<T>() where T : IPluginServiceProvider;
    IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting);
    IExportProvider CreateExportProvider(string exportId);
    IDistributor CreateDistributor(string distributorId, PropertyStorage propertyStorage = null);
    IDistributor CreateDistributor(IDistributorSettings distributorSettings, PropertyStorage propertyStorage = null);
    Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService);
    Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter);
}

/// <summary>
/// The host as the job side (runtime jobs, parameters, formulas) uses it.
/// </summary>
public interface IPluginServiceProviderHostRw : IDisposable
{
    ConnectionTypeEnum ApiConnectionType { get; set; }
    T GetPluginServiceProvider<T>() where T : IPluginServiceProvider;
    IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting);
    IExportProvider CreateExportProvider(string exportId);
    IDistributor CreateDistributor(string distributorId, PropertyStorage propertyStorage = null);
    IDistributor CreateDistributor(IDistributorSettings distributorSettings, PropertyStorage propertyStorage = null);
    Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService);
    Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter);
}

/// <summary>
/// A host scoped to one user session; its providers are dropped when the connections change.
/// </summary>
public interface IUserScopedPluginServiceProviderHost : IPluginServiceProviderHost
{
}

public interface IUserScopedPluginServiceProviderHostRw : IPluginServiceProviderHostRw
{
}
