/*
 * Plugin datasource factory that turns a saved parameter model into a live one, imports a
 * parameter value from type and value strings, and lists its parameter and connection infos.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource
{
    public interface IPluginFactoryDatasource
    {
        IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel);
        Task<IParameterValueModel> ImportParameterValue(ElneNia.SoltaRo.Plugin.Common.Application.IPluginServiceProviderHostRw pluginServiceProviderHost, string type, string value);
        List<PluginParameterInfo> GetPluginParameterInfos();
        List<PluginConnectionInfo> GetPluginConnectionInfos();
    }
}
