// Stand-in for Telerik.DataSource: the sort descriptor the tree list's state carries.
namespace Telerik.DataSource
{
    public enum ListSortDirection { Ascending, Descending }

    public class SortDescriptor
    {
        /// <summary>The name of the field sorted by.</summary>
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }
}

namespace Telerik.DataSource.Extensions
{
    /// <summary>Stand-in for Telerik.DataSource.Extensions: the namespace the callers import; they call nothing from it.</summary>
    internal static class DataSourceExtensionsNamespace
    {
    }
}
