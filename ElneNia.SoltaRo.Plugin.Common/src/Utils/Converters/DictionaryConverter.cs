using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Converters;

/// <summary>
/// Reads a JSON object into a Dictionary&lt;string, object&gt; of plain values: nested objects
/// become dictionaries of the same kind, arrays become List&lt;object&gt;, and numbers, texts and
/// booleans their .NET values (instead of JObject and JArray).
/// </summary>
public class DictionaryConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => typeof(IDictionary<string, object>).IsAssignableFrom(objectType);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        return ToPlain(JToken.Load(reader));
    }

    private static object ToPlain(JToken token)
    {
        return token switch
        {
            JObject obj => obj.Properties().ToDictionary(x => x.Name, x => ToPlain(x.Value)),
            JArray array => array.Select(ToPlain).ToList(),
            JValue value => value.Value,
            _ => token.ToString()
        };
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        JToken.FromObject(value ?? new Dictionary<string, object>()).WriteTo(writer);
    }
}
