using Aspose.Cells;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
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

    /// <summary>
    /// A PDF of the sheets at the given indexes; the other sheets are hidden while it is written.
    /// </summary>
    public static Stream ConvertWorksheetsToPdf(this Workbook workbook, StreamFactory streamFactory, List<int> sheetIndexes, bool allColumnsInOnePagePerSheet)
    {
        var hidden = workbook.Worksheets.Where(x => x.IsVisible && !sheetIndexes.Contains(x.Index)).ToList();
        hidden.ForEach(x => x.IsVisible = false);
        try
        {
            var stream = streamFactory.CreateStream();
            workbook.Save(stream, new PdfSaveOptions { AllColumnsInOnePagePerSheet = allColumnsInOnePagePerSheet });
            stream.Rewind();
            return stream;
        }
        finally
        {
            hidden.ForEach(x => x.IsVisible = true);
        }
    }

    public static IEnumerable<Cell> GetCells(this Range range)
    {
        return range;
    }
}
