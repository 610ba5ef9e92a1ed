/*
 * Lets a plugin factory return a list of PluginDistributorInfo entries describing its
 * distributors.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution
{
    public interface IPluginFactoryDistributor
    {
        List<PluginDistributorInfo> GetPluginDistributorInfos();
    }
}
