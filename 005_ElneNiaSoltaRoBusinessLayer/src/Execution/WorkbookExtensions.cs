using Aspose.Cells;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.BusinessLayer.Execution;

/// <summary>
/// Workbook helpers the job engine calls while it generates, calculates and saves report workbooks.
/// </summary>
public static class WorkbookExtensions
{
    /// <summary>
    /// Copies the named sheet and places the copy right after position <paramref name="afterIndex"/>,
    /// so copies of a template follow it in order.
    /// </summary>
    public static Worksheet CopyWorksheet(this Workbook workbook, string sheetName, int afterIndex)
    {
        var copy = workbook.Worksheets[workbook.Worksheets.AddCopy(sheetName)];
        copy.MoveTo(afterIndex + 1);
        return copy;
    }

    /// <summary>
    /// The sheets with the given names, in the order of the names; a missing name throws.
    /// </summary>
    public static IEnumerable<Worksheet> GetWorksheetsByNames(this Workbook workbook, IEnumerable<string> names)
    {
        return names.Select(name => workbook.Worksheets.FirstOrDefault(x => x.Name == name)
                                    ?? throw new Exception("Could not find worksheet " + name));
    }

    /// <summary>
    /// Brings document properties that are linked to cells up to date with the calculated values.
    /// </summary>
    public static void UpdateLinkedDocumentProperties(this Workbook workbook)
    {
        workbook.CustomDocumentProperties.UpdateLinkedPropertyValue();
    }

    /// <summary>
    /// Turns shared formulas that call one of the given functions into formulas of their own, so
    /// the evaluator sees each cell's call with its own arguments.
    /// </summary>
    public static void RemoveSharedFormulas(this Workbook workbook, IEnumerable<string> formulaNames)
    {
        var names = formulaNames.Select(x => x.ToUpperInvariant()).ToList();
        foreach (var worksheet in workbook.Worksheets)
        {
            foreach (var cell in worksheet.Cells.Where(x => x.IsSharedFormula).ToList())
            {
                var formula = cell.Formula;
                var upper = formula.ToUpperInvariant();
                if (names.Any(x => upper.Contains(x + "(")))
                {
                    cell.Formula = formula;
                }
            }
        }
    }

    public static IEnumerable<Cell> GetCells(this Range range)
    {
        return range;
    }
}
