using System.Collections.Generic;

namespace ElneNia.Utils.Static.LinqExtensions.Net6
{
    /// <summary>
    /// The same extension for callers that import this namespace instead of the base one.
    /// </summary>
    public static class LinqExtensionsNet6
    {
        public static string ToDelimitedList<T>(this IEnumerable<T> source, string delimiter = ", ")
        {
            return global::ElneNia.Utils.Static.LinqExtensions.LinqExtensions.ToDelimitedList(source, delimiter);
        }
    }
}
