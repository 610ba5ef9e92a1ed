using System.Collections.Generic;

namespace ElneNia.Utils.Static.LinqExtensions
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Joins the items' text with the delimiter, e.g. ["a","b"] gives "a, b".
        /// </summary>
        public static string ToDelimitedList<T>(this IEnumerable<T> source, string delimiter = ", ")
        {
            return string.Join(delimiter, source);
        }
    }
}
