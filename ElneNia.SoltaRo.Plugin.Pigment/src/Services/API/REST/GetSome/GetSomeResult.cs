/*
 * Holds the JSON shape of a view description. Its lower-case property names match the response
 * fields, and the nested types cover filters, column branches and format overrides.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	/// <summary>
	/// A view description: its pages, rows, columns and values, as the data model reads them.
	/// </summary>
	public class GetSomeResult
	{
		public string id { get; set; }
		public string applicationId { get; set; }
		public string friendlyName { get; set; }
		public string underlyingType { get; set; }
		public string underlyingId { get; set; }
		public List<Page> pages { get; set; }
		public List<RowOrColumn> rows { get; set; }
		public List<RowOrColumn> columns { get; set; }
		public List<Value> values { get; set; }
		public PivotTableConfig pivotTableConfig { get; set; }
		public Filters filters { get; set; }
	}

	public class Filters
	{
		public string joinOperator { get; set; }
		/// <summary>
		/// Filtering options and branch pivots are kept as untyped objects, so their contents are
		/// carried along without being read here.
		/// </summary>
		public List<object> filteringOptions { get; set; }
		public SparseSettings sparseSettings { get; set; }
	}

	public class FilteredModalityReference
	{
		public string type { get; set; }
		public string fixedValue { get; set; }
	}

	public class ColumnBranch
	{
		public bool collapsed { get; set; }
		public bool childrenCollapsedByDefault { get; set; }
		public List<object> pivots { get; set; }
	}

	/// <summary>
	/// This class and the next have no members, so any JSON object deserializes into them while its
	/// fields are dropped.
	/// </summary>
	public class CellWidthForPivotField { }

	public class ColumnWidthByModalityId { }

	public class FormatOverride
	{
		public Scope scope { get; set; }
		public Format format { get; set; }
	}

	public class Format
	{
		public StyleOptions styleOptions { get; set; }
		/// <summary>
		/// Number format options are a free-form map from option name to value.
		/// </summary>
		public Dictionary<string, object> numberFormatOptions { get; set; }
	}
}
