using System;
using System.Text;

namespace ElneNia.Utils.Static.General
{
    /// <summary>
    ///     This class implements some simple functional extensions for string data.
    /// </summary>
    public static class StringHelperFunctions
    {
        /// <summary>
        /// Used as the replacement text, so each matched character is removed rather than
        /// substituted.
        /// </summary>
        private static readonly string EmptyChar = "";

        /// <summary>
        ///     The regular space character
        /// </summary>
        private static readonly string SpaceChar = " ";

        /// <summary>
        ///     This is the "no brake space" character, it's actually a special SPACE character
        /// </summary>
        private static readonly string NbSpaceChar = Convert.ToChar(0x00a0).ToString();

        ///<summary>
        ///     Removes all SPACE and NoBreakSpace characters from a string
        ///</summary>
        ///<remarks>
        ///     In XHTML we may find some trouble with the ASP.NET 2.0 compositional system if we, f.ex., intend to return
        ///     an HTML "&amp;nbsp;" string as part of our markup. In such situations you definately need to use
        ///     regular WHITESPACE because ASP.NET 2.0 does not handle the HTML spesific entities properly.
        ///</remarks>
        ///<param name="stringToReformat">The string to work with</param>
        ///<returns>Returns the string without any SPACE MARKUP</returns>
        public static string StripSpacesFromString(string stringToReformat)
        {
            return stringToReformat.Replace(SpaceChar, EmptyChar).Replace(NbSpaceChar, EmptyChar);
        }

        /// <summary>
        ///     This function removes all normal spaces and no-brake spaces.
        /// </summary>
        /// <remarks>The action will be taken on a StringBuilder! No copies of the string will be taken.</remarks>
        /// <param name="stringToReformat">The string to operate on</param>
        public static void StripSpacesFromString(StringBuilder stringToReformat)
        {
            // Edits the builder in place, so the caller sees the result without a return value.
            stringToReformat.Replace(SpaceChar, EmptyChar);
            stringToReformat.Replace(NbSpaceChar, EmptyChar);
        }
        /// <summary>
        /// Quotate string isn't perfect but good enough, so go ahead implement wrapping a string in quotes
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string Quotate(string s)
        {
            // Only adds a quote at each end. Quotes inside s are not escaped, and a null s gives
            // two quote marks, since concatenating null adds nothing.
            return "\"" + s + "\"";
        }
    }
}
