/*
 * Extension methods that read numbers and booleans from JSON tokens, falling back to a
 * caller-supplied default when the token is null or of another type. The unsigned variants build
 * on the signed ones and also fall back for negative values.
 */
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils;

internal static class PrimitiveConversion
{
   public static long ToLongValue(this JToken valueToConvert, long defaultValue = 0)
   {
      if (valueToConvert != null && (valueToConvert.Type == JTokenType.Integer))
      {
         return (long)valueToConvert;
      }

      return defaultValue;
   }

   public static ulong ToUlongValue(this JToken valueToConvert, ulong defaultValue = 0)
   {
      // The default is reinterpreted as signed so it can pass through. A negative token, or a
      // default above long.MaxValue, both end in the original default being returned.
      var tmpValueInt = valueToConvert.ToLongValue(unchecked((long)defaultValue));
      if (tmpValueInt < 0L)
      {
         return defaultValue;
      }
      return (ulong)tmpValueInt;
   }

   public static int ToIntValue(this JToken valueToConvert, int defaultValue = 0)
   {
      if (valueToConvert != null && valueToConvert.Type == JTokenType.Integer)
      {
         // The cast throws OverflowException for integers outside int range, such as 3000000000,
         // rather than falling back to the default.
         return (int)valueToConvert;
      }

      return defaultValue;
   }

   public static uint ToUintValue(this JToken valueToConvert, uint defaultValue = 0)
   {
      var tmpValueInt = valueToConvert.ToIntValue(unchecked((int)defaultValue));
      if (tmpValueInt < 0)
      {
         return defaultValue;
      }
      return (uint)tmpValueInt;
   }

   public static double ToDoubleValue(this JToken valueToConvert, double defaultValue = 0)
   {
      if (valueToConvert == null)
      {
         return defaultValue;
      }
      if (double.TryParse(valueToConvert.ToString(), out var tmpDoubleValue))
      {
         return tmpDoubleValue;
      }
      return defaultValue;
   }

   public static bool ToBoolValue(this JToken valueToConvert, bool defaultValue = false)
      => valueToConvert != null && valueToConvert.Type == JTokenType.Boolean ? (bool)valueToConvert : defaultValue;
}
