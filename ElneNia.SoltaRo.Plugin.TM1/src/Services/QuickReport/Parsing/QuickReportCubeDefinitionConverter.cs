/*
 * Json.NET converter for a Quick Report cube definition that arrives as a JSON string inside JSON.
 * Reading parses that inner string into a QuickReportCube and turns a missing string into null.
 * Writing is not supported.
 */
using System;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class QuickReportCubeDefinitionConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return (objectType == typeof (string));
    }
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        var readValue = reader.Value as string;

        return readValue == null ? null : JsonConvert.DeserializeObject<QuickReportCube>(readValue);
    }
 
    public override void WriteJson (JsonWriter writer, Object value, JsonSerializer serializer)
    {
        throw new NotSupportedException ();
    }
}
