/*
 * Holds report parameter settings for burst type, display type, manual selections and attribute
 * options, built either with defaults or from JSON that falls back to those defaults.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;

public class
    AdaptiveParameterModel
{
    public static AdaptiveParameterModel CreateInstance()
    {
        // Defaults set both enums to None and give non-null option objects with an empty manual
        // selection list.
        return new AdaptiveParameterModel()
        {
            BurstType = BurstTypeEnum.None,
            DisplayType = DisplayTypeEnum.None,
            AttributeOptions = new AttributeOptions(),
            ManualOptions = new ManualOptions()   
            {
                ManualSelection = new List<int>()
            }
        };
    }

    public static AdaptiveParameterModel CreateInstance(string json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json))
            {
                // JSON text of null deserializes to null and is replaced by defaults, but option
                // objects missing from otherwise valid JSON stay null rather than taking defaults.
                return JsonConvert.DeserializeObject<AdaptiveParameterModel>(json) ?? CreateInstance();
            }

            return CreateInstance();
        }
        catch
        {
            // Malformed JSON also yields the defaults instead of throwing.
            return CreateInstance();
        }
    }

    public BurstTypeEnum BurstType { get; set; } 
    public DisplayTypeEnum DisplayType { get; set; }

    public ManualOptions ManualOptions { get; set; }
    
    public AttributeOptions AttributeOptions { get; set; }
}

public class AttributeOptions
{
    public string AttributeDimension { get; set; }
    public long AttributeElement { get; set; }
}

public class ManualOptions
{
    public List<int> ManualSelection { get; set; }
}
