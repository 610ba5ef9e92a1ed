using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Converters
{
    /// <summary>
    /// Reads a Unix time stamp in seconds (a number or a numeric string) as a local DateTime and
    /// writes a DateTime back as seconds.
    /// </summary>
    public class UnixTimeStampToDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null) return objectType == typeof(DateTime) ? DateTime.MinValue : null;
            var seconds = Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)).LocalDateTime;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(new DateTimeOffset((DateTime)value).ToUnixTimeSeconds());
        }
    }
}
