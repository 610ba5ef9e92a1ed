/*
 * Holds the parent bookmark name for a worksheet as serializable metadata, sourced from literal
 * text or a cell reference according to ValueType. Deserialization downgrades the type to None
 * when its matching value is blank, so Summary then reads "not specified...".
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet
{
  public class WorksheetParentBookmarkNameMetadata : ISerializableType
  {
    public string SerializedName => "WorksheetParentBookmarkNameMetadata";

    public OptionValueTypeEnum ValueType { get; set; }

    public string? LiteralValue { get; set; }

    public string? Location { get; set; }

    /// <summary>
    /// Runs after deserialization; for example, a saved CellReference entry with an empty Location
    /// loads as None.
    /// </summary>
    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
      if (ValueType == OptionValueTypeEnum.CellReference && string.IsNullOrEmpty(Location))
      {
        ValueType = OptionValueTypeEnum.None;
      }
      else if (ValueType == OptionValueTypeEnum.LiteralText && string.IsNullOrEmpty(LiteralValue))
      {
        ValueType = OptionValueTypeEnum.None;
      }
    }

    public string Summary()
    {
      if (ValueType == OptionValueTypeEnum.None)
      {
        return "not specified...";
      }
      else if (ValueType == OptionValueTypeEnum.CellReference)
      {
        return "Cell Reference: " + Location;
      }
      else if (ValueType == OptionValueTypeEnum.LiteralText)
      {
        return "Literal Text: " + LiteralValue;
      }

      // Reached only for enum values not handled above, returning an empty summary.
      return string.Empty;
    }
  }
}
