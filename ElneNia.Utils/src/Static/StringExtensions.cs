/*
 * Null-tolerant string helpers: truncation with an ellipsis and parse-or-default conversions. Each
 * As method returns the given default for null or unparsable text, and the numeric and date
 * parsers use the current culture's format rules.
 */
using System;

namespace ElneNia.Utils.Static
{
    public static class StringExtensions
    {
        public static string Truncate(this string value, int maxChars)
        {
            if (value == null) return value;
            // The ellipsis is added after the cut, so abcdef with maxChars 3 gives abc..., six
            // characters in all.
            return value.Length <= maxChars ? value : value.Substring(0, maxChars) + "...";
        }

        public static int AsInt(this string stringValue, int defaultValue)
        {
            if (stringValue == null) return defaultValue;
            if (!int.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }

        public static decimal AsDecimal(this string stringValue, decimal defaultValue)
        {
            if (stringValue == null) return defaultValue;
            if (!decimal.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }

        public static double AsDouble(this string stringValue, double defaultValue)
        {
            if (stringValue == null) return defaultValue;
            if (!double.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }

        public static float AsFloat(this string stringValue, float defaultValue)
        {
            if (stringValue == null) return defaultValue;
            if (!float.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }

        public static bool AsBoolean(this string stringValue, bool defaultValue)
        {
            if (stringValue == null) return defaultValue;
            // bool.TryParse accepts only True or False in any letter case, allowing surrounding
            // spaces, so 1 or yes gives the default.
            if (!bool.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }

        public static DateTime AsDateTime(this string stringValue, DateTime defaultValue)
        {
            if (stringValue == null) return defaultValue;
            if (!DateTime.TryParse(stringValue, out var val))
            {
                return defaultValue;
            }

            return val;
        }
    }
}
