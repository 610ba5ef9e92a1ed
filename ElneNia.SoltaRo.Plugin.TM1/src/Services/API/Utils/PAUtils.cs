/*
 * String helpers for Planning Analytics object names: comparison, URL encoding, OData name checks
 * and a default subset name.
 */
using System;
using System.Text.RegularExpressions;
using ElneNia.Toolkit.Utils;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Utils
{
    public static class PAUtils
    {
        /// <summary>
        /// Compares after both names pass through StripSpacesFromString and invariant lower-casing.
        /// </summary>
        public static bool TM1Equals(this string objectName1, string objectName2)
        {
            var name1 = objectName1.StripSpacesFromString().ToLowerInvariant();
            var name2 = objectName2.StripSpacesFromString().ToLowerInvariant();
            return name1.Equals(name2);
        }

        /// <summary>
        /// Null passes through as null.
        /// </summary>
        public static string EncodeNameForUrlString(string originalName)
        {
            //first double single quotes and then encode
            return originalName != null ? Uri.EscapeDataString(originalName.Replace("'", "''")) : null;
        }

        public static bool IsEntityNameOdataCompliant(string nameToCheck)
        {
            // Requires a letter or underscore first, then up to 127 more identifier characters, so
            // at most 128 in all.
            const string regEx = @"^(?<ODataIdentifier>)([_\p{L}\p{Nl}][_\p{L}\p{Nl}\p{Nd}\p{Mn}\p{Mc}\p{Pc}\p{Cf}]{0,127})$";
            var regexToCheck = new Regex(regEx);
            return regexToCheck.IsMatch(nameToCheck);
        }

        public static string CoalesceEmptyToAllSubset(string subsetName)
        {
            // Null, empty or whitespace-only names fall back to the subset named All.
            return string.IsNullOrWhiteSpace(subsetName) ? "All" : subsetName;
        }
    }
}
