namespace ElneNia.Utils.Static.LinqExtensions.Net6
{
    /// <summary>
    /// Sizes and combinations of member lists per dimension, which the module queries of this
    /// plugin call from this namespace and 001 does not hold.
    /// </summary>
    internal static class CartesianExtensions
    {
        /// <summary>
        /// The number of combinations: the product of the lists' lengths (1 for no lists).
        /// </summary>
        public static int MultiplyCount<T>(this IEnumerable<IEnumerable<T>> lists)
        {
            return lists.Aggregate(1, (product, list) => product * list.Count());
        }

        /// <summary>
        /// Every combination taking one item of each list, the last list varying fastest; no lists
        /// give one empty combination.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Cartesian<T>(this IEnumerable<IEnumerable<T>> lists)
        {
            IEnumerable<IEnumerable<T>> result = [[]];
            foreach (var list in lists)
            {
                result = result.SelectMany(combination => list.Select(item => combination.Append(item)));
            }
            return result;
        }
    }
}

namespace ElneNia.Utils.Static.LinqExtensions
{
    /// <summary>
    /// Flatten, which the member tree of the parameter editor calls from this namespace and 001
    /// does not hold: each item followed by its children, depth first.
    /// </summary>
    internal static class FlattenExtensions
    {
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            return (source ?? []).SelectMany(x => new[] { x }.Concat(Flatten(children(x), children)));
        }
    }
}
