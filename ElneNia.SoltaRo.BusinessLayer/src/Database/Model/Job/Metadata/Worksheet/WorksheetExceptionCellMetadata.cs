/*
 * Holds the cell reference picked as a worksheet's exception cell as serializable metadata, and
 * renders a one-line summary of it. After deserialization, a null or empty Location forces
 * ValueType back to None, so Summary shows "not specified..." rather than a bare "Cell Reference:
 * " label.
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet
{
  public class WorksheetExceptionCellMetadata : ISerializableType
  {
    public string SerializedName => "WorksheetExceptionCellMetadata";
    public string? Location { get; set; }
    public SelectionTypeEnum ValueType { get; set; }

    /// <summary>
    /// In the case of blank summary values
    /// an empty string is deserialized; 
    /// return default behaviour
    /// </summary>

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
      if (string.IsNullOrEmpty(Location))
      {
        ValueType = SelectionTypeEnum.None;
      }
    }

    public string Summary()
    {
      if (ValueType == SelectionTypeEnum.None)
      {
        return "not specified...";
      }
      else if (ValueType == SelectionTypeEnum.CellReference)
      {
        return "Cell Reference: " + Location;
      }

      // Reached for any ValueType other than None or CellReference, giving an empty summary.
      return string.Empty;
    }
  }
}
