/*
 * Contract for the live value of a parameter. Most operations are asynchronous and take the plugin
 * service host, so the value can be expanded into items, display items, a description, an export
 * string or a custom document property. The value can be cloned or turned into its save model. It
 * can also be overridden by a job step's value and have its parameter references resolved against
 * a job's parameter list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel
{
    public interface IParameterValueModel
    {
        bool IsRepeater { get; }
        bool HasValue { get; }
        Task<List<IParameterValueModel>> GetCycleJobItems(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> parameters);
        Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost);
        /// <summary>
        /// cycleOnJob and collate default to false, so callers that omit them ask for the plain
        /// description.
        /// </summary>
        Task<string> GetDescription(IPluginServiceProviderHostRw pluginServiceProviderHost, bool cycleOnJob = false, bool collate = false);
        Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost);
        Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost);
        IParameterValueModel Clone();
        ISaveParameterValueModel GetSaveModel();
        Task<IParameterValueModel> OverriddenBy(IPluginServiceProviderHostRw pluginServiceProviderHost, IParameterValueModel jobStepOverrideValue);
        Task<string> GetCustomDocumentProperty(IPluginServiceProviderHostRw pluginServiceProviderHost);
        Task ResolveParameterReferences(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> jobParameters);
        bool ContainsParameterReferences();
        void SetMetadata(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata);
    }
}
