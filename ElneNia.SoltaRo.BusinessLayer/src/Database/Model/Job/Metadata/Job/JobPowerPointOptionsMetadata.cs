using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job
{
  /// <summary>
  /// PowerPoint output options of a job: the resolution of the sheet images placed on the slides,
  /// how they fit their frames, slide order and an extra PDF of the presentation.
  /// </summary>
  public class JobPowerPointOptionsMetadata : ISerializableType
  {
    public const int DefaultPpi = 96;

    public string SerializedName => "JobPowerPointOptionsMetadata";
    public int ImagePpi { get; set; } = DefaultPpi;
    public bool MaintainAspectRatio { get; set; } = true;
    public bool SortSlidesInWorksheetOrder { get; set; }
    public bool PdfOutput { get; set; }
    public bool LowQualityPdf { get; set; }
  }
}
