/*
 * Extension methods that turn JSON tokens into time values. When the token is missing or of the
 * wrong type, they return a MinValue sentinel instead of failing or returning null.
 */
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils;

internal static class DateConversion
{
   public static TimeSpan ToTimespanValue(this JToken valueToConvert)
   {
      TimeSpan result;
      if (valueToConvert != null && (valueToConvert.Type == JTokenType.String))
      {
         try
         {
            // Reads an XML Schema duration, so "PT1H30M" gives 1 hour 30 minutes. A malformed
            // string raises FormatException, which is rethrown to the caller.
            result = XmlConvert.ToTimeSpan((string)valueToConvert);
         }
         catch (Exception _)
         {
            throw;
         }
      }
      else
      {
         return TimeSpan.MinValue;
      }

      return result;
   }

   public static DateTimeOffset ToDateTimeOffsetValue(this JToken valueToConvert)
   {
      // Inspect the value to see if it
      // 1) value exists, and is either a string or date type, or
      // 2) return DateTimeOffset.MinValue if either 1) is false
      if (valueToConvert != null && ((valueToConvert.Type == JTokenType.Date) || (valueToConvert.Type == JTokenType.String)))
      {
         DateTimeOffset tmpDateTimeOffset;
         // If parsing fails, the default value is kept, which equals DateTimeOffset.MinValue, so
         // callers cannot tell bad strings from missing tokens.
         DateTimeOffset.TryParse(valueToConvert.ToString(), out tmpDateTimeOffset);

         return tmpDateTimeOffset;
      }

      return DateTimeOffset.MinValue;
   }

   public static DateTime ToDateTimeValue(this JToken valueToConvert)
   =>

      (valueToConvert != null && (valueToConvert.Type == JTokenType.Date || valueToConvert.Type == JTokenType.String))
      ? ((DateTime.TryParse(valueToConvert.ToString(), out var tmpDateTime)) ? tmpDateTime : DateTime.MinValue)
      : DateTime.MinValue;
}
