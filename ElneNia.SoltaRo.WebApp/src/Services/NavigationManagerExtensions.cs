/*
 * Reads a typed value from the current navigation URI's query string. Only int, string and decimal
 * are supported. Any other type, a missing key, a value that fails to parse, or any exception
 * yields false with value set to default.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;

namespace ElneNia.SoltaRo.WebApp.Services
{
    public static class NavigationManagerExtensions
    {
        public static bool TryGetQueryString<T>(this NavigationManager navManager, string key, out T value)
        {
            try
            {
                var uri = navManager.ToAbsoluteUri(navManager.Uri);                

                if (QueryHelpers.ParseQuery(uri.Query).TryGetValue(key, out var valueFromQueryString))
                {
                    // int.TryParse here uses the current culture. A non-numeric value falls past
                    // the string and decimal checks and returns false.
                    if (typeof(T) == typeof(int) && int.TryParse(valueFromQueryString, out var valueAsInt))
                    {
                        value = (T)(object)valueAsInt;
                        return true;
                    }

                    if (typeof(T) == typeof(string))
                    {
                        value = (T)(object)valueFromQueryString.ToString();
                        return true;
                    }

                    // Thousands separators are rejected and the invariant culture is used, so 1.5
                    // parses to 1.5 while 1,000 fails and returns false.
                    if (typeof(T) == typeof(decimal) && decimal.TryParse(valueFromQueryString, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var valueDecimal))
                    {
                        value = (T)(object)valueDecimal;
                        return true;
                    }                    
                }

                value = default;
                return false;
            }
            catch
            {
                value = default;
                return false;
            }
        }
    }
}
