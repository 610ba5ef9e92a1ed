using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Converters
{
    /// <summary>
    /// Reads a JSON object into a Dictionary&lt;string, object&gt; whose values are plain strings,
    /// numbers, booleans, nested dictionaries or lists, not JTokens; writes it back as an object.
    /// </summary>
    public class DictionaryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IDictionary<string, object>).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return ToPlain(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JToken.FromObject(value, serializer).WriteTo(writer);
        }

        private static object ToPlain(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return obj.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JArray array:
                    return array.Select(ToPlain).ToList();
                case JValue value:
                    return value.Value;
                default:
                    return null;
            }
        }
    }
}
