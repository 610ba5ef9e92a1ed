/*
 * Stores the worksheet-name setting as serializable metadata, either literal text or a cell
 * reference as chosen by ValueType. The deserialization hook resets ValueType to None when the
 * field that the chosen type needs is null or empty, so Summary reports "not specified..." instead
 * of a label followed by nothing.
 */
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet
{
  public class WorksheetNameMetadata : ISerializableType
  {
    public string SerializedName => "WorksheetNameMetadata";
    public OptionValueTypeEnum ValueType { get; set; }
    public string? LiteralValue { get; set; }
    public string? Location { get; set; }

    /// <summary>
    /// In the case of getting blank summary values (literal or cell reference)
    /// an empty string is deserialized; 
    /// return default behaviour
    /// </summary>

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
      // Only the field for the current type is checked; for example, LiteralText with an empty
      // LiteralValue becomes None even if Location is filled.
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

      // Any ValueType outside the three handled cases yields an empty summary.
      return string.Empty;
    }
  }
}
