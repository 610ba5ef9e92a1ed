/*
 * Looks up report providers through a plugin host supplied by the caller, either as a list or one
 * provider by instance id.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;

public interface ISourceReportService
{
    /// <summary>
    /// enabledOnly defaults to true; pass false to include disabled providers as well.
    /// </summary>
    List<IReportProvider> GetReportProviders(IPluginServiceProviderHostRw pluginServiceProviderHost, bool enabledOnly = true);
    IReportProvider GetReportProvider(string instanceId, IPluginServiceProviderHostRw pluginServiceProviderHost);
}
