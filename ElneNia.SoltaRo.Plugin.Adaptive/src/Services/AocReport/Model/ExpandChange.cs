/*
 * Records how a repeating block on an Aspose.Cells worksheet must grow or shrink along rows or
 * columns, and applies that change. ApplyChange inserts copies of the block's last row or column,
 * or deletes the rows or columns just before it. ApplyAutoFit refits the added rows or columns
 * again. With Offset zero, neither method changes the sheet.
 */
using Aspose.Cells;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class ExpandChange
    {
        public ExpandChangeEnum Mode { get; set; }
        public int LastRowNumber { get; set; }
        public int LastColNumber { get; set; }
        public int Offset { get; set; }

        public void ApplyChange(Worksheet sheet)
        {
            if (Mode == ExpandChangeEnum.Rows)
            {
                // Example: LastRowNumber 10 with Offset 3 inserts three rows at 11 to 13, and row
                // 10 is copied into each of them.
                if (Offset > 0)
                {
                    sheet.Cells.InsertRows(LastRowNumber + 1, Offset);

                    for (int c = 1; c <= Offset; c++)
                    {
                        sheet.Cells.CopyRow(sheet.Cells, LastRowNumber, LastRowNumber + c);
                        sheet.AutoFitRow(LastRowNumber + c);
                    }
                }
                else
                {
                    if (Offset < 0)
                    {
                        // Example: LastRowNumber 10 with Offset -2 deletes rows 8 and 9, the two
                        // rows just before the last one. Row 10 itself is kept and moves up to 8.
                        sheet.Cells.DeleteRows(LastRowNumber + Offset, -Offset);
                    }
                }
            }
            else if (Mode == ExpandChangeEnum.Cols)
            {
                if (Offset > 0)
                {
                    sheet.Cells.InsertColumns(LastColNumber + 1, Offset);

                    for (int c = 1; c <= Offset; c++)
                    {
                        sheet.Cells.CopyColumn(sheet.Cells, LastColNumber, LastColNumber + c);
                        sheet.AutoFitColumn(LastColNumber + c);
                    }
                }
                else
                {
                    if (Offset < 0)
                    {
                        sheet.Cells.DeleteColumns(LastColNumber + Offset, -Offset, true);
                    }
                }
            }
        }

        public void ApplyAutoFit(Worksheet sheet)
        {
            // Removed rows or columns need no refit, so a negative Offset returns at once.
            if (Offset < 0)
            {
                return;
            }

            if (Mode == ExpandChangeEnum.Rows)
            {
                for (int c = 1; c <= Offset; c++)
                {
                    sheet.AutoFitRow(LastRowNumber + c);
                }
            }
            else if (Mode == ExpandChangeEnum.Cols)
            {
                for (int c = 1; c <= Offset; c++)
                {
                    var width = sheet.Cells.GetColumnWidth(LastColNumber + c);
                    sheet.AutoFitColumn(LastColNumber + c);
                    var width2 = sheet.Cells.GetColumnWidth(LastColNumber + c);
                }
            }
        }
    }
}
