/*
 * Groups the layout settings of a pivot table: row and column branches, totals placement, cell and
 * field widths, format overrides and expand/collapse buttons.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class PivotTableConfig
	{
		public string displayMode { get; set; }
		public ColumnBranch columnBranch { get; set; }
		public bool columnTotalsFirst { get; set; }
		public RowBranch rowBranch { get; set; }
		public bool rowTotalsFirst { get; set; }
		/// <summary>
		/// defaultCellWidth and fieldsHeaderWidth are plain ints, so missing values read as zero.
		/// </summary>
		public int defaultCellWidth { get; set; }
		public int fieldsHeaderWidth { get; set; }
		public CellWidthForPivotField cellWidthForPivotField { get; set; }
		public List<FormatOverride> formatOverrides { get; set; }
		public ColumnWidthByModalityId columnWidthByModalityId { get; set; }
		public List<int> rowWidthByIndex { get; set; }
		public bool noHeaderSquashing { get; set; }
		public bool displayExpandCollapseRowsButton { get; set; }
		public bool displayExpandCollapseColumnsButton { get; set; }
		public string rowCellHeight { get; set; }
	}
}
