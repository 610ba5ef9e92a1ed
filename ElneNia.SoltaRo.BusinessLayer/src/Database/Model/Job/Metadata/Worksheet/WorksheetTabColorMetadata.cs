using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet
{
  /// <summary>
  /// Metadata for the worksheet tab colour: not set, or a cell reference whose value is a colour
  /// name or hex code.
  /// </summary>
  public class WorksheetTabColorMetadata : ISerializableType
  {
    public string SerializedName => "WorksheetTabColorMetadata";
    public string? Location { get; set; }
    public SelectionTypeEnum ValueType { get; set; }

    public string Summary()
    {
      if (ValueType == SelectionTypeEnum.CellReference && !string.IsNullOrEmpty(Location))
      {
        return "Cell Reference: " + Location;
      }

      return "not specified...";
    }
  }
}
