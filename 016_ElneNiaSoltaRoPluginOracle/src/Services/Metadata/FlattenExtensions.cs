using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.Utils.Static.LinqExtensions
{
    /// <summary>
    /// Flatten, which the member trees of this plugin (and 005, 010, 011, 021) call from these
    /// namespaces and 001 does not hold yet: each item followed by its children, depth first.
    /// </summary>
    internal static class FlattenExtensions
    {
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            return (source ?? Enumerable.Empty<T>()).SelectMany(x => new[] { x }.Concat(Flatten(children(x), children)));
        }
    }
}

namespace ElneNia.Utils.Static.LinqExtensions.Net6
{
    /// <summary>
    /// The same extension for callers that import this namespace instead of the base one.
    /// </summary>
    internal static class FlattenExtensionsNet6
    {
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
            => global::ElneNia.Utils.Static.LinqExtensions.FlattenExtensions.Flatten(source, children);
    }
}
