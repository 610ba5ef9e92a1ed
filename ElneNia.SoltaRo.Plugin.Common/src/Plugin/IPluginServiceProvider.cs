/*
 * Disposable per-plugin service provider, created by IPluginFactory.CreateServiceProvider. It
 * builds the plugin's calculation services, distributors, report providers and export providers,
 * and resolves API parameters into live parameter models.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin
{
    public interface IPluginServiceProvider : IDisposable
    {
        ConnectionTypeEnum ApiConnectionType { get; set; }

        /// <summary>
        /// Async and returning a list, so one plugin can supply several calculation services for a
        /// job; it is given both the job and the contact metadata.
        /// </summary>
        Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService);
        IDistributor CreateDistributor(IDistributorSettings distributorSettings, Microsoft.Extensions.Logging.ILogger logger);
        Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter);
        IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger);
        /// <summary>
        /// Export providers are chosen by a string id, unlike distributors and report providers,
        /// which take settings objects.
        /// </summary>
        IExportProvider CreateExportProvider(string exportProviderId, ILogger logger);
    }
}
