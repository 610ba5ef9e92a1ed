/*
 * Stores a variable parameter's kind and chart image settings. Only the kind and scale are written
 * by GetValue, so ImageTransparency and ImageType keep their defaults when the model is rebuilt
 * from that text.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

public class SaveVariableValueModel: ISaveParameterValueModel, ISerializableType
{
    public string SerializedName => "SaveVariableValueModel";

    public ParameterVariableTypeEnum VariableType { get; set; }= ParameterVariableTypeEnum.Values;

    // Chart Variable
    public int ImageScale { get; set; } = 100;
    public string ImageTransparency { get; set; } = bool.TrueString;
    public string ImageType { get; set; } = "Png";

    public SaveVariableValueModel() { }

    /// <summary>
    /// Reads the "Type:Scale" text that GetValue writes; a part that is missing or unknown keeps its
    /// default.
    /// </summary>
    public SaveVariableValueModel(string value)
    {
        // For example, "Values:150" sets the kind and a scale of 150, while "Values" alone or
        // "Values:abc" leaves the scale at 100; the enum name is matched ignoring case.
        var split = (value ?? string.Empty).Split(':');
        if (Enum.TryParse(split[0], true, out ParameterVariableTypeEnum variableType)) VariableType = variableType;
        if (split.Length > 1 && int.TryParse(split[1], out var imageScale)) ImageScale = imageScale;
    }

    public string GetValue() => $"{this.VariableType}:{this.ImageScale}";
}
