/*
 * Collects a view result: title elements, row and column dimension names, and rows and columns
 * keyed by int. There is no constructor, so every property starts null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server
{
    public class ViewResultSet
    {
        public List<ViewResultTitleElement> TitleElements { get; set; }
        public List<string> RowDimensionNames { get; set; }
        public List<string> ColumnDimensionNames { get; set; }
        public ConcurrentDictionary<int, ViewResultRow> Rows { get; set; }
        public ConcurrentDictionary<int, ViewResultColumn> Columns { get; set; }
    }
}
