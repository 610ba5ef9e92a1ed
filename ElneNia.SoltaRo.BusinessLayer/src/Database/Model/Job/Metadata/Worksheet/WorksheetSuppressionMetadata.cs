using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet
{
  /// <summary>
  /// Metadata for deleting a worksheet after calculation: not set, automatic, or when a cell
  /// reference reads TRUE.
  /// </summary>
  public class WorksheetSuppressionMetadata : ISerializableType
  {
    public string SerializedName => "WorksheetSuppressionMetadata";
    public SuppressionOptionsEnum Mode { get; set; }
    public string? Location { get; set; }

    public string Summary()
    {
      if (Mode == SuppressionOptionsEnum.Automatic)
      {
        return "Automatic";
      }
      else if (Mode == SuppressionOptionsEnum.CellReference)
      {
        return "Cell Reference: " + Location;
      }

      return "not specified...";
    }
  }
}
