using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// Sort options of a job: with manual collation the worksheets are output in the job's order.
  /// </summary>
  public class JobSortOptionsMetadata : ISerializableType
  {
    public string SerializedName => "JobSortOptionsMetadata";
    public bool ManualCollation { get; set; }
  }
}
