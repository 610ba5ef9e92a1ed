using System;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils
{
    /// <summary>
    /// Helpers that read the arguments of TM1 worksheet formulas.
    /// </summary>
    public static class Tm1FormulaUtils
    {
        /// <summary>
        /// Splits "server:item" or "server:item:id". A reference without a colon names only the
        /// item, and Server stays empty.
        /// </summary>
        public static Tm1ServerItem ParseServerItem(string reference)
        {
            var result = new Tm1ServerItem { Server = "", Item = "", ID = "" };
            if (string.IsNullOrEmpty(reference)) return result;

            var parts = reference.Split(':', 3);
            if (parts.Length == 1)
            {
                result.Item = parts[0].Trim();
                return result;
            }

            result.Server = parts[0].Trim();
            result.Item = parts[1].Trim();
            if (parts.Length == 3) result.ID = parts[2].Trim();
            return result;
        }

        /// <summary>
        /// TM1 compares object names ignoring case and spaces.
        /// </summary>
        public static bool TM1Equals(string a, string b)
        {
            if (a == null || b == null) return a == b;
            return string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "[Region]" gives "Region"; "]]" inside the brackets is an escaped "]".
        /// </summary>
        public static string GetUnbracketedName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var trimmed = name.Trim();
            if (trimmed.Length >= 2 && trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                return trimmed.Substring(1, trimmed.Length - 2).Replace("]]", "]");
            return trimmed;
        }
    }
}
