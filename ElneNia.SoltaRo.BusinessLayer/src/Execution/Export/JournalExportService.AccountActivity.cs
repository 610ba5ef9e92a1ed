/*
 * Writes account activity summaries into a workbook opened from the journal export template, whose
 * named styles format the labels, tables, dates, amounts and subtotals. A single row counter runs
 * down each sheet, so stacked summaries and their line groups follow one another with blank rows
 * between them. The template's first sheet only carries the styles and is removed at the end, once
 * the new sheets exist.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export;

public partial class JournalExportService
{
    private const string JournalAccountActivitySheetName = "Account Activity";

    /// <summary>
    /// One sheet per account activity summary, or all of them stacked on one sheet when
    /// multiplePerPageOrSheet is set: the header selections, then per line group its selections, a
    /// table of the journal lines and a subtotal row.
    /// </summary>
    private Workbook GenerateExcelWorkbookFromJournalAccountSummaries(List<JournalAccountActivityDto> summaries, bool multiplePerPageOrSheet)
    {
        using Stream excelTemplateStream = GetJournalExportExcelTemplate();
        Workbook workbook = new Workbook(excelTemplateStream);
        Worksheet placeholderWorksheet = workbook.Worksheets[0];

        Style labelStyle = workbook.GetNamedStyle(JournalLabelStyleName);
        Style dateTimeStyle = workbook.GetNamedStyle(JournalDateTimeStyleName);
        Style amountStyle = workbook.GetNamedStyle(JournalAmountStyleName);
        Style headerStyle = workbook.GetNamedStyle(JournalDetailsHeaderStyleName);
        Style rowStyle0 = workbook.GetNamedStyle(JournalDetailsRowStyleName0);
        Style rowStyle1 = workbook.GetNamedStyle(JournalDetailsRowStyleName1);
        Style subtotalStyle = workbook.GetNamedStyle(JournalSubtotalStyleName);
        string[] columns = { "Last Updated", "Entry Number", "Pre-Adjusted", "Debit", "Credit", "Net Adjustment", "Post-Adjusted" };

        Worksheet worksheet = null;
        int row = 0;
        for (int i = 0; i < summaries.Count; i++)
        {
            // A new sheet starts at row 0 for the first summary and, unless summaries are stacked,
            // for every summary after it.
            if (worksheet == null || !multiplePerPageOrSheet)
            {
                worksheet = workbook.Worksheets[workbook.Worksheets.Add(SheetType.Worksheet)];
                // Stacked output goes on one sheet named "Account Activity"; otherwise the third
                // summary's sheet is named "Account Activity 3", as passed to MakeValidSheetName.
                worksheet.Name = AsposeUtils.MakeValidSheetName(workbook, worksheet,
                    multiplePerPageOrSheet ? JournalAccountActivitySheetName : $"{JournalAccountActivitySheetName} {i + 1}");
                row = 0;
            }

            foreach (KeyValuePair<string, string> selection in summaries[i].HeaderElementSelections)
            {
                worksheet.Cells[row, 0].Value = selection.Key + ":";
                worksheet.Cells[row, 0].SetStyle(labelStyle);
                worksheet.Cells[row, 1].Value = selection.Value;
                row++;
            }

            foreach (JournalAccountActivityLineGroupDto group in summaries[i].LineItemGroups)
            {
                // A blank row comes before each group's selections.
                row++;
                foreach (KeyValuePair<string, string> selection in group.LineDimensionSelections)
                {
                    worksheet.Cells[row, 0].Value = selection.Key + ":";
                    worksheet.Cells[row, 0].SetStyle(labelStyle);
                    worksheet.Cells[row, 1].Value = selection.Value;
                    row++;
                }

                for (int column = 0; column < columns.Length; column++)
                    worksheet.Cells[row, column].Value = columns[column];
                worksheet.Cells.CreateRange(row, 0, 1, columns.Length).SetStyle(headerStyle);
                row++;

                int firstLineRow = row;
                // Line rows alternate between the two row styles, starting with rowStyle0.
                bool alternator = true;
                foreach (JournalAccountActivityLineDto line in group.Lines)
                {
                    worksheet.Cells.CreateRange(row, 0, 1, columns.Length).SetStyle(alternator ? rowStyle0 : rowStyle1);
                    worksheet.Cells[row, 0].Value = line.LastUpdated;
                    worksheet.Cells[row, 1].Value = line.EntryNumber;
                    worksheet.Cells[row, 2].Value = line.PreAdjustedAmount;
                    worksheet.Cells[row, 3].Value = line.DrAmount;
                    worksheet.Cells[row, 4].Value = line.CrAmount;
                    worksheet.Cells[row, 5].Value = line.NetAdjustment;
                    worksheet.Cells[row, 6].Value = line.PostAdjustedAmount;
                    alternator = !alternator;
                    row++;
                }

                // The subtotal row sits right under the lines. Only debit, credit and net
                // adjustment are summed, and the pre- and post-adjusted columns stay blank; a
                // group without lines sums to 0.
                worksheet.Cells[row, 1].Value = "Total";
                worksheet.Cells[row, 3].Value = group.Lines.Sum(x => x.DrAmount);
                worksheet.Cells[row, 4].Value = group.Lines.Sum(x => x.CrAmount);
                worksheet.Cells[row, 5].Value = group.Lines.Sum(x => x.NetAdjustment);
                worksheet.Cells.CreateRange(row, 0, 1, columns.Length).ApplyStyle(subtotalStyle, new StyleFlag { Borders = true, FontBold = true });

                // Number formats are applied after the subtotal: dates cover only the line rows,
                // and amounts cover columns 2 to 6 including the subtotal row. With 3 lines from
                // row 5, the subtotal is row 8, dates take rows 5 to 7 and amounts take rows 5 to
                // 8.
                worksheet.Cells.CreateRange(firstLineRow, 0, row - firstLineRow, 1).ApplyStyle(dateTimeStyle, new StyleFlag { NumberFormat = true });
                worksheet.Cells.CreateRange(firstLineRow, 2, row - firstLineRow + 1, columns.Length - 2).ApplyStyle(amountStyle, new StyleFlag { NumberFormat = true });
                row++;
            }

            // A blank row after each summary separates stacked ones.
            row++;
            // Fitting and page setup run after every summary, so a stacked sheet is fitted again
            // to all its content so far.
            worksheet.AutoFitColumns(0, columns.Length - 1);
            worksheet.PageSetup.FitToPagesWide = 1;
            worksheet.PageSetup.Orientation = PageOrientationType.Landscape;
        }

        // Throws if there are no summaries, because the placeholder is then the only sheet.
        workbook.Worksheets.RemoveAt(placeholderWorksheet.Index);

        return workbook;
    }
}
