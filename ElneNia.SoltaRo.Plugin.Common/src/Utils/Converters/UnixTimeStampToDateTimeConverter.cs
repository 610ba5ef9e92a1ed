using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Utils.Converters;

/// <summary>
/// Reads a Unix timestamp (seconds since 1970-01-01 UTC) as a local DateTime and writes it back
/// as one. A null token reads as DateTime.MinValue.
/// </summary>
public class UnixTimeStampToDateTimeConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(DateTime?) ? null : DateTime.MinValue;
        var seconds = Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        return DateTimeOffset.UnixEpoch.AddSeconds(seconds).LocalDateTime;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value is DateTime dateTime)
            writer.WriteValue(new DateTimeOffset(dateTime).ToUnixTimeSeconds());
        else
            writer.WriteNull();
    }
}
