/*
 * Yields the token's text only for JSON string tokens; any other or missing token gives the
 * default.
 */
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils;

public static class StringConversion
{
   public static string ToStringValue(this JToken valueToConvert, string defaultValue = null)
      => valueToConvert != null && (valueToConvert.Type == JTokenType.String) ? (string)valueToConvert : defaultValue;
}
