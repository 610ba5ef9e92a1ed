/*
 * Represents a job-level parameter: its name, its live value and how it drives replication,
 * collation and bursting. It round-trips with SaveJobParameterModel, building the live value
 * through PluginFactoryService when loading and calling GetSaveModel when saving. GetMode and
 * GetDescription produce display text for the mode and the value.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters
{
  public class JobParameterModel : IParameterValue
  {
    public string Name { get; set; }
    public IParameterValueModel Value { get; set; }
    public bool CollateWorksheets { get; set; }
    public ReplicationModeType ReplicationMode { get; set; }
    public bool AllowForBursting { get; set; }

    public JobParameterModel(SaveJobParameterModel model)
    {
      Name = model.Name;
      CollateWorksheets = model.CollateWorksheets;
      ReplicationMode = model.ReplicationMode;
      AllowForBursting = model.AllowForBursting;
      Value = PluginFactoryService.CreateParameterValueModel(model.Value);
    }

    /// <summary>
    /// Without arguments the value is a NoneValueModel, collation and bursting are off, and the
    /// mode is AllworkSheetsInUse.
    /// </summary>
    public JobParameterModel(string name, IParameterValueModel? value = null, bool collate = false, bool forBursting = false, ReplicationModeType replicationMode = ReplicationModeType.AllworkSheetsInUse)
    {
      Name = name;
      CollateWorksheets = collate;
      AllowForBursting = forBursting;
      ReplicationMode = replicationMode;
      Value = value ?? new NoneValueModel();
    }

    public SaveJobParameterModel ToSaveModel()
    {
      return new()
      {
        Name = this.Name,
        CollateWorksheets = this.CollateWorksheets,
        ReplicationMode = this.ReplicationMode,
        AllowForBursting = this.AllowForBursting,
        Value = this.Value.GetSaveModel()
      };
    }

    /// <summary>
    /// The label comes from ReplicationMode and then gets a bursting prefix; for example, Page with
    /// CollateWorksheets and AllowForBursting gives "Burst: One page per item - Group &amp;
    /// collate", while AllworkSheetsInUse without bursting gives an empty string.
    /// </summary>
    public string GetMode()
    {
      // determine the label for the non-default operation modes
      string desc = "";
      if (ReplicationMode == ReplicationModeType.NewReportPerItemForWorksheet)
      {
        desc = "One report per item";
      }
      else if (ReplicationMode == ReplicationModeType.Page)
      {
        desc = "One page per item";
        if (CollateWorksheets)
        {
          desc += " - Group & collate";
        }
      }

      if (AllowForBursting)
      {
        desc = "Burst: " + desc;
      }

      return desc;
    }

    /// <summary>
    /// Returns "not defined..." when the value is unset; otherwise delegates to the value model
    /// with both flags false.
    /// </summary>
    public async Task<string> GetDescription(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
      if (Value.HasValue == false)
      {
        return "not defined...";
      }

      return await Value.GetDescription(pluginServiceProviderHost, false, false);
    }

    /// <summary>
    /// The copy goes through the saved form, so its value is rebuilt by PluginFactoryService from
    /// GetSaveModel instead of sharing this instance's value reference.
    /// </summary>
    public JobParameterModel Clone()
    {
      return new JobParameterModel(this.ToSaveModel());
    }
  }
}
