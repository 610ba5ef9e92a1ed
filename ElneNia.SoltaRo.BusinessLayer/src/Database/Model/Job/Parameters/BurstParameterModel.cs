/*
 * Pairs a parameter name with its live value model for bursting and converts to and from
 * SaveBurstParameterModel. A saved value is rebuilt through PluginFactoryService, a bare name
 * starts with a NoneValueModel, and copying from another IParameterValue shares that object's
 * Value reference.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters
{
  public class BurstParameterModel : IParameterValue
  {
    public string Name { get; set; }
    public IParameterValueModel Value { get; set; }

    public BurstParameterModel(SaveBurstParameterModel model)
    {
      Name = model.Name;
      Value = PluginFactoryService.CreateParameterValueModel(model.Value);
    }

    public BurstParameterModel(string name)
    {
      this.Name = name;
      Value = new NoneValueModel();
    }

    public BurstParameterModel(IParameterValue model)
    {
      this.Name = model.Name;
      this.Value = model.Value;
    }

    public SaveBurstParameterModel ToSaveModel()
    {
      return new()
      {
        Name = this.Name,
        Value = this.Value.GetSaveModel()
      };
    }
  }
}
