using System.Collections.ObjectModel;

namespace ElneNia.Utils.Static;

/// <summary>
/// Adds items to an observable collection one by one, so bound views see each addition.
/// </summary>
public static class ObservableCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
