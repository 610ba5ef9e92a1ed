using System.Text;

namespace ElneNia.TM1.REST.Server
{
    public static class StringHelperFunctions
    {
        /// <summary>
        /// Only ordinary spaces and U+00A0 are removed; tabs and other whitespace are kept.
        /// </summary>
        const string EmptyChar = "";
        const string SpaceChar = " ";
        const string NbSpaceChar = "\u00A0";

        /// <summary>
        /// Remove all spaces and non-breaking spaces from a String
        /// </summary>
        /// <param name="stringToReformat">The String to be reformatted</param>
        /// <returns>a space freed string</returns>
        public static string StripSpacesFromString( this string stringToReformat )
        {
            return stringToReformat?.Replace(SpaceChar, EmptyChar).Replace(NbSpaceChar, EmptyChar);
        }

        /// <summary>
        /// Remove all spaces and non-breaking spaces from a StringBuilder
        /// </summary>
        /// <param name="stringToReformat">The StringBuilder to be reformatted</param>
        public static void StripSpacesFromString(StringBuilder stringToReformat)
        {
            // Changes the builder in place; a null builder throws.
            stringToReformat.Replace(SpaceChar, EmptyChar);
            stringToReformat.Replace(NbSpaceChar, EmptyChar);
        }

        /// <summary>
        /// Adds quotes around s without escaping any quotes inside it, so "a\"b" is wrapped as is.
        /// A null s gives two quote marks.
        /// </summary>
        public static string Quotate(string s) => "\"" + s + "\"";
    }
}
