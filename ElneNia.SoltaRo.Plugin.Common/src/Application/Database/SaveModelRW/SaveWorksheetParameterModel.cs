/*
 * Saved worksheet parameter: an id, a name and a location string. It is serialized under the class
 * name.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

public class SaveWorksheetParameterModel : ISerializableType
{
    public string SerializedName => nameof(SaveWorksheetParameterModel);
    public string Id { get; set; }
    public string Name { get; set; }
    public string Location { get; set; }
}
