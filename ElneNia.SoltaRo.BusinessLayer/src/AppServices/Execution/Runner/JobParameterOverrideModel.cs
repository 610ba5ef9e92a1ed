/*
 * Holds a named parameter value for a job. The second constructor copies the name from a saved
 * parameter and builds the live value model from its saved value through the plugin factory.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class JobParameterOverrideModel : IParameterValue
{
    public string Name { get; set; }
    public IParameterValueModel Value { get; set; }

    public JobParameterOverrideModel() { }

    public JobParameterOverrideModel(SaveJobParameterModel saveParameterValueModel)
    {
        Name = saveParameterValueModel.Name;
        Value = PluginFactoryService.CreateParameterValueModel(saveParameterValueModel.Value);
    }
}
