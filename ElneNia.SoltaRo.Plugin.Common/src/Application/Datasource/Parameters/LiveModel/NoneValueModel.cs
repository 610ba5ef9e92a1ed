/*
 * Parameter value that stands for no value. Every query returns an empty list or an empty string,
 * and cloning gives a fresh instance. Saving produces a SaveNoneValueModel, the same save type
 * that SaveBurstSetModel.GetParameter uses for parameters it creates.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;

public class NoneValueModel : BaseParameterValueModel
{
    /// <summary>
    /// Returns an empty list, so a none-valued parameter yields no items to iterate.
    /// </summary>
    public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(new List<string>());
    }

    protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult("");
    }

    public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(new List<string>());
    }

    public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult("");
    }

    /// <summary>
    /// The model holds no state, so a new instance is a complete copy.
    /// </summary>
    public override IParameterValueModel Clone()
    {
        return new NoneValueModel();
    }

    public override ISaveParameterValueModel GetSaveModel()
    {
        return new SaveNoneValueModel();
    }
}
