/*
 * Case-insensitive, culture-invariant text matching: IndexOfString finds where one string occurs
 * in another, and CompareStrings uses it to test for a prefix.
 */
using System;


using AddinExpress.MSO;

using System.Globalization;


namespace ElneNia.Toolkit.Office.ADX
{
    /// <summary>
    /// .NET comparators for the Excel Add-In.
    /// </summary>
    public class ADXCommon
    {
        public static bool CompareStrings(string source, string str)
        {
            // True only when the match is at position 0, so source "Book1" and str "BOOK" give
            // true.
            return (IndexOfString(source, str) == 0);
        }

        public static int IndexOfString(string source, string str)
        {
            return CultureInfo.InvariantCulture.CompareInfo
                .IndexOf(source, str, CompareOptions.IgnoreCase);
        }
    }
}
