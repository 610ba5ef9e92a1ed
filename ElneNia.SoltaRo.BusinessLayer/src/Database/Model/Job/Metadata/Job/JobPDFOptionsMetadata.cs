/*
 * Holds a job's PDF flags; the job engine sends its PDF through the merger when page numbers or a
 * cover page are asked for.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// PDF output options of a job.
  /// </summary>
  public class JobPDFOptionsMetadata : ISerializableType
  {
    public string SerializedName => "JobPDFOptionsMetadata";
    public bool AddPageNumbers { get; set; }
    public bool AddCoverPage { get; set; }
    public bool LowQualityPdf { get; set; }
  }
}
