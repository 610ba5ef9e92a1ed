using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Test settings of a job: whether it is run by the QA run, the date such a run uses as now,
  /// and whether the current run is a QA run.
  /// </summary>
  public class JobTestMetadata : ISerializableType
  {
    public string SerializedName => "JobTestMetadata";
    public bool RunOnCIServer { get; set; }
    public DateTime? OverrideDateTime { get; set; }
    public bool IsQATestRun { get; set; }
  }
}
