/*
 * Lets a plugin factory return a list of PluginSourceReportProviderInfo entries for its report
 * providers.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider
{
    public interface IPluginFactorySourceReportProvider
    {
        List<PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos();
    }
}
