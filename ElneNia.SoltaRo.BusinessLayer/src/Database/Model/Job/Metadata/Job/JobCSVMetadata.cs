using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// CSV output options of a job.
  /// </summary>
  public class JobCSVMetadata : ISerializableType
  {
    public string SerializedName => "JobCSVMetadata";
    public string Separator { get; set; } = ",";
  }
}
