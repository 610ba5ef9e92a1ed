namespace ElneNia.Utils.Static.LinqExtensions
{
    /// <summary>
    /// Cartesian product of sequences, which the view data model imports from this namespace of
    /// 001 but 001 does not hold (005, 010, 011 and 019 call it too); internal so that it serves
    /// this plugin only.
    /// </summary>
    internal static class CartesianExtensions
    {
        public static IEnumerable<IEnumerable<T>> Cartesian<T>(this IEnumerable<IEnumerable<T>> sequences)
        {
            IEnumerable<IEnumerable<T>> result = new[] { Enumerable.Empty<T>() };
            foreach (var sequence in sequences)
            {
                var items = sequence.ToList();
                result = result.SelectMany(prefix => items.Select(item => prefix.Append(item))).ToList();
            }
            return result;
        }
    }
}
