/*
 * Records where a formula sits in an Aspose.Cells workbook (sheet, row, column and a display
 * address), compares two such positions, and looks up named ranges in the same workbook.
 */
using System;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
  public class CellLocation : ICellLocation
  {
    /// <summary>
    /// The parameterless constructor sets nothing, so every get-only property stays null or zero.
    /// </summary>
    public CellLocation()
    {

    }

    public CellLocation(Workbook workbook, Worksheet worksheet, Cell cell, bool isFormulaInNamedRange)
    {
      this.Workbook = workbook;
      this.Worksheet = worksheet;
      this.Cell = cell;
      this.RowNumber = cell.Row;
      this.ColNumber = cell.Column;
      this.SheetName = worksheet.Name;
      // A formula in a named range has no single cell to point at, so it gets a fixed label
      // instead of a sheet-and-cell address.
      this.Address = isFormulaInNamedRange ? "Named Range Reference" : AsposeUtils.GetLocationName(worksheet.Name, cell.Row, cell.Column);
    }

    public string SheetName { get; }

    public string Address { get; }

    public Workbook Workbook { get; }

    public Worksheet Worksheet { get; }

    public Cell Cell { get; }

    public int RowNumber { get; }

    public int ColNumber { get; }

    public bool Matches(ICellLocation location)
    {
      // Only sheet name, row and column are compared, so locations in different workbooks match
      // when these agree.
      return (this.SheetName == location.SheetName && this.RowNumber == location.RowNumber && this.ColNumber == location.ColNumber);
    }

    public Aspose.Cells.Range GetDataRange(string rangeName)
    {
      var range = this.Workbook.Worksheets.GetRangeByName(rangeName);
      // A missing name comes back as null and is turned into a MissingParametersException that
      // names the range.
      if (range == null)
      {
        throw new MissingParametersException($"Unable to find range '{rangeName}' ");
      }
      return range;
    }
  }
}
