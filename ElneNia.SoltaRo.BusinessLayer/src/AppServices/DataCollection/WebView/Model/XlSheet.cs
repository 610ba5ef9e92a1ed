/*
 * Builds the web view of one worksheet. It picks the grid area, keeps the visible columns and
 * rows, and creates one XlCell per shown cell, skipping cells covered by merges. Charts and
 * pictures are then placed relative to the grid's top-left corner. Cells are indexed by their
 * sheet-qualified name, and that index backs the validation and modification checks, which scan
 * every cell on each read, and GetAllCells.
 */
using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlSheet
{
    private readonly XlBook _xlBook;

    private readonly Worksheet _worksheet;

    private readonly Dictionary<string, XlCell> _cellLookup;


    public string Name => _worksheet.Name;

    public List<XlCol> Columns { get; } = new();

    public List<XlRow> Rows { get; } = new();

    public List<XlChart> Charts { get; } = new();

    public List<XlPicture> Pictures { get; set; }

    public bool HasValidationErrors => _cellLookup.Any(x => x.Value.HasValidationErrors);

    public bool HasModifications => _cellLookup.Any(x => x.Value.IsModified);


    public XlSheet(XlBook xlBook, Worksheet worksheet)
    {
        _xlBook = xlBook;
        _worksheet = worksheet;

        // Create a Range object that encapsulates all of the cells that had a data value entered(or formatted cells).
        var printArea = worksheet.Cells.CreateRange(Math.Max(0, worksheet.Cells.MinDataRow), Math.Max(0, worksheet.Cells.MinDataColumn), worksheet.Cells.MaxDataRow - worksheet.Cells.MinDataRow + 1, worksheet.Cells.MaxDataColumn - worksheet.Cells.MinDataColumn + 1);

        if (!string.IsNullOrEmpty(worksheet.PageSetup.PrintArea))
        {
            // Print area has been setup, use it in place
            printArea = worksheet.Cells.CreateRange(worksheet.PageSetup.PrintArea);
        }

        for (var c = printArea.FirstColumn; c < printArea.FirstColumn + printArea.ColumnCount; c++)
        {
            var source = worksheet.Cells.Columns[c];
            // Hidden, collapsed and zero-width columns are left out, so the kept ColNumber values
            // can have gaps.
            if (!source.IsCollapsed && !source.IsHidden && source.Width != 0)
            {
                Columns.Add(new XlCol(worksheet, source));
            }
        }

        for (var r = printArea.FirstRow; r < printArea.FirstRow + printArea.RowCount; r++)
        {
            var source = worksheet.Cells.Rows[r];
            if (!source.IsCollapsed && !source.IsHidden && source.Height != 0)
            {
                Rows.Add(new XlRow(worksheet, source));
            }
        }

        foreach (var row in Rows)
        {
            // Counts shown columns still covered by the last merge. For a merge over B2:D3, row 2
            // creates a cell at B and sets the count to 3, so C and D are skipped. In row 3, B is
            // found below the merge's first row, the count is set to 3, and B, C and D are all
            // skipped.
            var pendingCols = 1;
            foreach (var col in Columns)
            {
                if (pendingCols > 1)
                {
                    pendingCols--;
                    continue;
                }

                var sourceCell = worksheet.Cells[row.RowNumber, col.ColNumber];
                // Below the first row of a merge the cells are covered by its rowspan.
                if (sourceCell.IsMerged && sourceCell.GetMergedRange().FirstRow < row.RowNumber)
                {
                    pendingCols = sourceCell.GetMergedRange().ColumnCount;
                    continue;
                }

                var cell = new XlCell(_xlBook, sourceCell);
                row.Cells.Add(cell);
                pendingCols = cell.MergedCols;
            }
        }

        _cellLookup = Rows.SelectMany(y => y.Cells).ToDictionary(x => x.CellName, x => x);

        var gridStart = printArea[0, 0];

        // Sums the pixel heights of all rows above the grid start and negates them. If the grid
        // starts at row 3 and rows 0 to 2 are each 20px, the offset is -60.
        var offsetHeight = -Enumerable.Range(0, gridStart.Row).Sum(r => worksheet.Cells.GetRowHeightPixel(r));
        var offsetWidth = -Enumerable.Range(0, gridStart.Column).Sum(c => worksheet.Cells.GetColumnWidthPixel(c));

        Charts = _worksheet.Charts.Select(x => new XlChart(x, offsetHeight, offsetWidth)).ToList();
        Pictures = _worksheet.Pictures.Select(x => new XlPicture(x, offsetHeight, offsetWidth)).ToList();
    }

    public List<XlCell> GetAllCells()
    {
        // Sorting uses the name strings, so 'S'!A10 comes before 'S'!A2.
        return _cellLookup.Values.OrderBy(x => x.CellName).ToList();
    }
}
