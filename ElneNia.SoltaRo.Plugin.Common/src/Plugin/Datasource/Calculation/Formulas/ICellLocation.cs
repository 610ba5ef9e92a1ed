/*
 * Identifies one cell of an Aspose.Cells workbook by address, sheet, and row and column numbers,
 * and can compare itself with another location.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface ICellLocation
    {
        String Address { get; }
        Aspose.Cells.Workbook Workbook { get; }
        Aspose.Cells.Worksheet Worksheet { get; }
        Aspose.Cells.Cell Cell { get; }
        String SheetName { get; }
        int RowNumber { get; }
        int ColNumber { get; }

        bool Matches(ICellLocation unprocessedRowLocation);
        Aspose.Cells.Range GetDataRange(string dataNamedRange);
    }
}
