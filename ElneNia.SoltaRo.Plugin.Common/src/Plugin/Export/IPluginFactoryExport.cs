/*
 * Lets a plugin factory return a list of PluginExportInfo entries.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Export
{
    public interface IPluginFactoryExport
    {
        List<PluginExportInfo> GetPluginExportInfos();
    }
}
