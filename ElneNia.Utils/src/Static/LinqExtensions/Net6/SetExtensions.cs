// The tree and set extensions that callers across the parts import from
// ElneNia.Utils.Static.LinqExtensions.Net6 (and, for Flatten and Cartesian, the base namespace).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.Utils.Static.LinqExtensions.Net6
{
public static class SetExtensions
{
    /// <summary>
    /// Every item of a tree, depth first, each parent before its children; null child lists are
    /// skipped.
    /// </summary>
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
    {
        if (source == null) yield break;
        foreach (var item in source)
        {
            yield return item;
            foreach (var child in Flatten(children(item), children))
                yield return child;
        }
    }

    /// <summary>
    /// The source passed through transform when condition holds, else the source as it is.
    /// </summary>
    public static IEnumerable<T> If<T>(this IEnumerable<T> source, bool condition, Func<IEnumerable<T>, IEnumerable<T>> transform)
        => condition ? transform(source) : source;

    /// <summary>
    /// Every combination taking one item from each list, in list order: [[a,b],[1,2]] gives
    /// [a,1], [a,2], [b,1], [b,2]. No lists give one empty combination.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Cartesian<T>(this IEnumerable<IEnumerable<T>> sequences)
    {
        IEnumerable<IEnumerable<T>> result = new[] { Enumerable.Empty<T>() };
        foreach (var sequence in sequences)
        {
            var items = sequence.ToList();
            result = result.SelectMany(combination => items.Select(item => combination.Append(item))).ToList();
        }
        return result;
    }

    /// <summary>
    /// The number of combinations: the product of the lists' lengths (1 for no lists).
    /// </summary>
    public static int MultiplyCount<T>(this IEnumerable<IEnumerable<T>> lists)
        => lists.Aggregate(1, (product, list) => product * list.Count());

    /// <summary>
    /// The items that every list holds; no lists give none.
    /// </summary>
    public static IEnumerable<T> IntersectAll<T>(this IEnumerable<IEnumerable<T>> sequences)
    {
        IEnumerable<T>? result = null;
        foreach (var sequence in sequences)
            result = result == null ? sequence.Distinct().ToList() : result.Intersect(sequence).ToList();
        return result ?? Enumerable.Empty<T>();
    }

    /// <summary>
    /// The item before the given one in the list, or the default when it is the first or absent.
    /// </summary>
    public static T? GetPrevious<T>(this IList<T> list, T item)
    {
        var index = list.IndexOf(item);
        return index > 0 ? list[index - 1] : default;
    }
}
}

namespace ElneNia.Utils.Static.LinqExtensions
{
    /// <summary>
    /// The same tree walk and product for callers that import the base namespace.
    /// </summary>
    public static class SetExtensions
    {
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
            => Net6.SetExtensions.Flatten(source, children);

        public static IEnumerable<IEnumerable<T>> Cartesian<T>(this IEnumerable<IEnumerable<T>> sequences)
            => Net6.SetExtensions.Cartesian(sequences);
    }
}
