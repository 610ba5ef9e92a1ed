using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// File distribution options of a job: files sent beside the outputs, and whether the outputs
  /// are zipped (ZipFileOutputExclusion lists extensions or names, separated by ';', kept out of
  /// the zip).
  /// </summary>
  public class JobFileDistributionMetadata : ISerializableType
  {
    public string SerializedName => "JobFileDistributionMetadata";
    public List<SourceFileDescriptor> AdditionalFiles { get; set; } = new();
    public bool ZipOutput { get; set; }
    public string? ZipFileOutputExclusion { get; set; }
  }
}
