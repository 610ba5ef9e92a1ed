/*
 * Describes a rectangular block of sheet cells by its start, its exclusive end and its size.
 */
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportRange
{
    public QuickReportRange(int startRow, int rowCount, int startColumn, int columnCount)
    {
        StartRow = startRow;
        StartColumn = startColumn;

        // The end values lie one past the last row or column: starting at row 3 with 4 rows gives
        // EndRow 7.
        EndRow = startRow + rowCount;
        EndColumn = startColumn + columnCount;

        NumRows = rowCount;
        NumColumns = columnCount;

        NumCells = rowCount * columnCount;
    }

    public int StartRow { get; set; }
    public int StartColumn { get; set; }

    public int EndRow { get; set; }
    public int EndColumn { get; set; }

    public int NumRows { get; set; }
    public int NumColumns { get; set; }

    public int NumCells { get; set; }

    /// <returns>
    ///     The range coordinates in Excel A1:A1 notation
    /// </returns>
    public string GetAddress()
    {
        // Subtracts one to reach the last cell, e.g. StartRow 3 and EndRow 7 give a last row of 6.
        return Utility.GetCellAddress(StartRow, StartColumn, false) + ":" + Utility.GetCellAddress(EndRow - 1, EndColumn - 1, false);
    }
}
