/*
 * Renders journal entries, journal summaries and intercompany balances as printable spreadsheets
 * and returns them as an XLSX or PDF stream. Each public export sets the Aspose.Cells license,
 * hands its data to a private builder, then passes the workbook to StoreOutputAsMemoryStream. Each
 * builder shown opens the embedded template, reads its named CW_ styles and adds its own sheets.
 * It then deletes the template's first sheet, which only holds a place while content sheets are
 * added. Per sheet, values go in first, then styles, autofit and page setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Aspose.Cells;
using Range = Aspose.Cells.Range;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export;

public partial class JournalExportService : IJournalExportService
{
    /// <summary>
    /// Manifest resource name of the embedded template; it must match the embedded file's logical
    /// name exactly, space included, or the template stream comes back null.
    /// </summary>
    private const string JournalExportTemplateResourcePath = "ElneNia.SoltaRo.BusinessLayer.Print Journal Template.xltx";

    /// <summary>
    /// Named styles fetched with GetNamedStyle, so each must be defined in the template workbook
    /// for the formatting below to apply.
    /// </summary>
    private const string JournalNumberStyleName = "CW_JournalNumber";
    private const string JournalLabelStyleName = "CW_Label";
    private const string JournalDateTimeStyleName = "CW_DateTime";
    private const string JournalAmountStyleName = "CW_Amount";

    private const string JournalDetailsHeaderStyleName = "CW_TableHeader";
    /// <summary>
    /// Row styles alternate per data row; every table starts with the odd-row style because its
    /// alternator starts out true.
    /// </summary>
    private const string JournalDetailsRowStyleName0 = "CW_TableOddRow";
    private const string JournalDetailsRowStyleName1 = "CW_TableEvenRow";
    private const string JournalSubtotalStyleName = "CW_Subtotal";

    /// <summary>
    /// Sheet that receives every entry when entries are stacked on one sheet instead of one sheet
    /// each.
    /// </summary>
    private const string JournalOutputMultipleSheetName = "Entries";

    private readonly ILogger _logger;

    public JournalExportService(ILogger<IJournalExportService> logger = null)
    {
        _logger = logger.GetLoggerOrDefault();
        _logger.LogConstruction(this);
    }

    public MemoryStream JournalExportToFile(List<JournalEntryDto> journalEntries, JournalExportOptions options)
    {
        _logger.LogCall(this);

        //Using the Aspose API, generate an excel document from the export. 
        new License().SetLicense("Aspose.Cells.lic");
        // MultiplePerPageOrSheet chooses between stacking all entries on one sheet and giving each
        // entry its own sheet; only Format is read again when saving.
        Workbook workbook = GenerateExcelWorkbookFromJournalEntries(journalEntries, options.MultiplePerPageOrSheet);
        return StoreOutputAsMemoryStream(options, workbook);
    }

    public MemoryStream JournalSummaryExportToFile(string cubeName, List<JournalEntryDescriptorDto> journalEntryDescriptors,
        JournalExportOptions options)
    {
        _logger.LogCall(this);

        //Using the Aspose API, generate an excel document from the export. 
        new License().SetLicense("Aspose.Cells.lic");
        // The summary layout ignores MultiplePerPageOrSheet: every descriptor becomes one row of a
        // single sheet.
        Workbook workbook = GenerateExcelSummaryWorkbookFromDescriptors(cubeName, journalEntryDescriptors);
        return StoreOutputAsMemoryStream(options, workbook);
    }

    public MemoryStream JournalAccountActivityExportToFile(List<JournalAccountActivityDto> journalAccountActivitySummaries,
        JournalExportOptions options)
    {
        _logger.LogCall(this);

        //Using the Aspose API, generate an excel document from the export. 
        new License().SetLicense("Aspose.Cells.lic");
        Workbook workbook = GenerateExcelWorkbookFromJournalAccountSummaries(journalAccountActivitySummaries,
            options.MultiplePerPageOrSheet);
        return StoreOutputAsMemoryStream(options, workbook);
    }

    public MemoryStream IntercompanyTransactionsExportToFile(string cubeName, string intercoRollupName,
        Dictionary<string, string> sessionDimensionSelections,
        List<IntercoBalanceReconciliationDto> intercoBalances, JournalExportOptions options)
    {
        _logger.LogCall(this);

        //Using the Aspose API, generate an excel document from the export. 
        new License().SetLicense("Aspose.Cells.lic");
        // Intercompany output is a single sheet; the session selections become extra header rows
        // and also suppress matching dimension columns.
        Workbook workbook = GenerateExcelWorkbookFromIntercompanyBalances(cubeName, intercoRollupName, sessionDimensionSelections,
            intercoBalances);
        return StoreOutputAsMemoryStream(options, workbook);
    }

    private Workbook GenerateExcelWorkbookFromIntercompanyBalances(string cubeName, string intercoRollupName,
        Dictionary<string, string> sessionDimensionSelections,
        List<IntercoBalanceReconciliationDto> intercoBalances)
    {
        using Stream excelTemplateStream = GetJournalExportExcelTemplate();
        Workbook workbook = new Workbook(excelTemplateStream);
        Worksheet placeholderWorksheet = workbook.Worksheets[0];

        int worksheetIndex = workbook.Worksheets.Add(SheetType.Worksheet);
        Worksheet worksheet = workbook.Worksheets[worksheetIndex];
        worksheet.Name = AsposeUtils.MakeValidSheetName(workbook, worksheet, "Intercompany Balances");

        Style labelStyle = workbook.GetNamedStyle(JournalLabelStyleName);
        Style dateTimeStyle = workbook.GetNamedStyle(JournalDateTimeStyleName);

        Style detailsRowStyle0 = workbook.GetNamedStyle(JournalDetailsRowStyleName0);
        Style detailsRowStyle1 = workbook.GetNamedStyle(JournalDetailsRowStyleName1);
        Style detailsHeaderStyle = workbook.GetNamedStyle(JournalDetailsHeaderStyleName);

        //Headers:
        worksheet.Cells[0, 0].Value = "Cube:";
        worksheet.Cells[0, 1].Value = cubeName;

        worksheet.Cells[1, 0].Value = "Consolidation:";
        worksheet.Cells[1, 1].Value = intercoRollupName;

        worksheet.Cells[2, 0].Value = "Exported At:";
        worksheet.Cells[2, 1].Value = DateTimeOffset.Now;
        worksheet.Cells[2, 1].SetStyle(dateTimeStyle);

        // Session selections fill rows from 4 onward after a blank row 3; two selections take rows
        // 4 and 5 and leave row at 6.
        int row = 4;
        foreach (KeyValuePair<string, string> keyValuePair in sessionDimensionSelections)
        {
            worksheet.Cells[row, 0].Value = keyValuePair.Key + ":";
            worksheet.Cells[row, 1].Value = keyValuePair.Value;
            row++;
        }

        // Column A of every header row, blank row 3 included, gets the label style; with row at 6
        // the range spans rows 0 to 5.
        worksheet.Cells.CreateRange(0, 0, row, 1).SetStyle(labelStyle);

        // Leaves one blank row before the table, so with row at 6 the column headers go on row 7.
        row++;

        //Header Row
        worksheet.Cells[row, 0].Value = "Is Valid";

        IntercoBalanceReconciliationDto firstInterco = intercoBalances.FirstOrDefault();

        // An empty balance list fails here, after the header block is written but before any
        // table, because the column layout is read from the first balance.
        if (firstInterco == null)
        {
            throw new Exception("No balances to export!");
        }

        // Company, partner, intercompany account and every session-selected dimension are left out
        // of the generic dimension columns; duplicates here do no harm since the list is only used
        // with Contains.
        List<string> specialDimensions = new List<string>
        {
            firstInterco.Company.DimensionName,
            firstInterco.PartnerCompany.DimensionName,
            firstInterco.IntercompanyAccount.DimensionName
        };

        sessionDimensionSelections.Keys.ToList().ForEach(dimension => specialDimensions.Add(dimension));

        // Headers come from the first balance only, so data rows line up under them only while
        // every balance lists the same non-excluded dimensions in the same order.
        int column = 1;
        //We need Other Dimensions here.
        foreach (var otherAccountMember in firstInterco.OtherDimensionPostMembers)
        {
            if (specialDimensions.Contains(otherAccountMember.Key))
            {
                continue;
            }

            worksheet.Cells[row, column].Value = otherAccountMember.Key;
            column++;
        }

        // Nine fixed columns follow the dimension columns; with two dimension columns, column is
        // 3, the fixed block spans columns 3 to 11 and maxColumn is 11.
        worksheet.Cells[row, column].Value = firstInterco.Company.DimensionName;
        worksheet.Cells[row, column + 1].Value = "Account";
        worksheet.Cells[row, column + 2].Value = "Amount";

        worksheet.Cells[row, column + 3].Value = firstInterco.PartnerCompany.DimensionName;
        worksheet.Cells[row, column + 4].Value = "Corr. Account";
        worksheet.Cells[row, column + 5].Value = "Corr. Amount";

        worksheet.Cells[row, column + 6].Value = "Elimination Company";
        worksheet.Cells[row, column + 7].Value = "Offset Account";
        worksheet.Cells[row, column + 8].Value = "Offset Amount";
        int maxColumn = column + 8;

        worksheet.Cells.CreateRange(row, 0, 1, maxColumn + 1).SetStyle(detailsHeaderStyle);

        // row + 1 equals the one-based number of the header row, so with headers on zero-based row
        // 7, PrintTitleRows "1:8" repeats the header block and column headers on every printed
        // page.
        int tableStartRow = row + 1;

        row++;
        int tableStartRowCurrentSheet = row;
        bool alternator = true;

        foreach (IntercoBalanceReconciliationDto intercoBalance in intercoBalances)
        {
            worksheet.Cells.CreateRange(row, 0, 1, maxColumn + 1).SetStyle(alternator ? detailsRowStyle0 : detailsRowStyle1);

            // "a" marks a balance that is both valid and within tolerance and "r" anything else;
            // the column is later set to the Webdings font and centred, so the letters display as
            // symbols.
            worksheet.Cells[row, 0].Value = intercoBalance.IsValid && intercoBalance.IsWithinTolerance ? "a" : "r";

            // column is reset on each row, so after the loop it holds the last row's dimension
            // column count plus one, which the amount formatting below relies on.
            column = 1;
            foreach (KeyValuePair<string, IntercoMemberDto> keyValuePair in intercoBalance.OtherDimensionPostMembers)
            {
                if (specialDimensions.Contains(keyValuePair.Key))
                {
                    continue;
                }

                worksheet.Cells[row, column].Value = keyValuePair.Value.DisplayName;
                column++;
            }

            worksheet.Cells[row, column].Value = intercoBalance.Company.DisplayName;
        worksheet.Cells[row, column + 1].Value = intercoBalance.IntercompanyAccount.DisplayName;
            worksheet.Cells[row, column + 2].Value = intercoBalance.Amount;

            worksheet.Cells[row, column + 3].Value = intercoBalance.PartnerCompany.DisplayName;
            worksheet.Cells[row, column + 4].Value = intercoBalance.CorrespondingAccount.DisplayName;
            worksheet.Cells[row, column + 5].Value = intercoBalance.CorrespondingAmount;

            // A missing elimination company leaves the cell empty instead of throwing.
            worksheet.Cells[row, column + 6].Value = intercoBalance.EliminationCompany?.DisplayName;

            // Offset account and amount are written only when CheckAgree and IsValid are both
            // true; otherwise those two cells stay blank but keep the row style.
            if (intercoBalance.CheckAgree && intercoBalance.IsValid)
            {
                worksheet.Cells[row, column + 7].Value = intercoBalance.OffsetAccount.DisplayName;
                worksheet.Cells[row, column + 8].Value = intercoBalance.OffsetAmount;
            }

            alternator = !alternator;

            row++;
        }

        // amountColumnNumber is the Offset Amount column; minus 6 and minus 3 reach Amount and
        // Corr. Amount, so 11, 5 and 8 when column is 3. Only the number format is applied, so the
        // striped row styles survive.
        int amountColumnNumber = column + 8;

        Style amountStyle = workbook.GetNamedStyle(JournalAmountStyleName);
        worksheet.Cells.CreateRange(tableStartRowCurrentSheet, amountColumnNumber - 6, row - tableStartRowCurrentSheet, 1)
            .ApplyStyle(amountStyle, new StyleFlag { NumberFormat = true });
        worksheet.Cells.CreateRange(tableStartRowCurrentSheet, amountColumnNumber - 3, row - tableStartRowCurrentSheet, 1)
            .ApplyStyle(amountStyle, new StyleFlag { NumberFormat = true });
        worksheet.Cells.CreateRange(tableStartRowCurrentSheet, amountColumnNumber, row - tableStartRowCurrentSheet, 1)
            .ApplyStyle(amountStyle, new StyleFlag { NumberFormat = true });

        // A fresh style is built so that applying just font name and alignment keeps the existing
        // row fill on the status column.
        Style webDingsStyle = new CellsFactory().CreateStyle();
        webDingsStyle.Font.Name = "Webdings";
        webDingsStyle.HorizontalAlignment = TextAlignmentType.Center;
        worksheet.Cells.CreateRange(tableStartRowCurrentSheet, 0, row - tableStartRowCurrentSheet, 1)
            .ApplyStyle(webDingsStyle, new StyleFlag { FontName = true, HorizontalAlignment = true });

        worksheet.AutoFitColumns(0, amountColumnNumber);

        PageSetup worksheetPageSetup = worksheet.PageSetup;
        worksheetPageSetup.FitToPagesWide = 1;
        // Integer division asks for one page height per 20 balances, so 45 balances give 2.
        worksheetPageSetup.FitToPagesTall = intercoBalances.Count / 20;
        // The print area runs one row past the last data row and covers column A through the
        // Offset Amount column.
        Range printRange = worksheet.Cells.CreateRange(0, 0, row + 1, amountColumnNumber + 1);
        worksheetPageSetup.PrintArea = printRange.RefersTo;
        worksheetPageSetup.PrintTitleRows = $"1:{tableStartRow}";
        worksheetPageSetup.Orientation = PageOrientationType.Portrait;
        workbook.Worksheets.RemoveAt(placeholderWorksheet.Index);

        return workbook;
    }


    /// <summary>
    /// Returns a new stream that the caller owns; only options.Format is read, and any value other
    /// than Pdf, unknown ones included, is saved as XLSX.
    /// </summary>
    private static MemoryStream StoreOutputAsMemoryStream(JournalExportOptions options, Workbook workbook)
    {
        MemoryStream resultStream = new MemoryStream();
        switch (options.Format)
        {
            case JournalExportFormat.Pdf:
                // Every sheet index is passed to the conversion helper, in the collection's order.
                List<int> sheetsList = workbook.Worksheets.Select(sheet => sheet.Index).ToList();
                Stream compiledPdfStream = workbook.ConvertWorksheetsToPdf(new StreamFactory(), sheetsList, false);
                // The PDF branch also rewinds resultStream, so it is returned positioned at its
                // start.
                compiledPdfStream.CopyTo(resultStream);
                resultStream.Rewind();
                break;
            case JournalExportFormat.Excel:
            default: //Excel
                workbook.Save(resultStream, SaveFormat.Xlsx);
                // Rewinding lets the caller read the saved bytes from the start.
                resultStream.Rewind();
                break;
        }

        return resultStream;
    }

    private Workbook GenerateExcelWorkbookFromJournalEntries(List<JournalEntryDto> journalEntries, bool multiplePerPageOrSheet)
    {
        using Stream excelTemplateStream = GetJournalExportExcelTemplate();
        Workbook workbook = new Workbook(excelTemplateStream);
        Worksheet placeholderWorksheet = workbook.Worksheets[0];

        // Each entry is laid out as a block: title row, metadata rows 2 to 6, header selections
        // from row 8, a blank row, the table header, the lines and a totals row, all shifted down
        // by internalOffset.
        foreach (JournalEntryDto journalEntry in journalEntries)
        {
            int internalOffset = 0;

            Worksheet worksheet;
            // In stacked mode the shared Entries sheet is created on first use and reused for
            // every later entry.
            if (multiplePerPageOrSheet)
            {
                worksheet = workbook.Worksheets.FirstOrDefault(x => x.Name == JournalOutputMultipleSheetName);
                if (worksheet == null)
                {
                    int sheetIndex = workbook.Worksheets.Add(SheetType.Worksheet);
                    worksheet = workbook.Worksheets[sheetIndex];
                    worksheet.Name = AsposeUtils.MakeValidSheetName(workbook, worksheet, JournalOutputMultipleSheetName);
                }

                // Stacked entries start below whatever the sheet already holds: any MaxRow up to 1
                // starts at row 0, while MaxRow 20 gives offset 24, leaving rows 21 to 23 blank.
                internalOffset = worksheet.Cells.MaxRow <= 1 ? 0 : worksheet.Cells.MaxRow + 4;
            }
            else
            {
                int sheetIndex = workbook.Worksheets.Add(SheetType.Worksheet);
                worksheet = workbook.Worksheets[sheetIndex];
                worksheet.Name = AsposeUtils.MakeValidSheetName(workbook, worksheet, journalEntry.Descriptor.EntryNumber);
            }

            // rowCount covers the title through the table header; 3 header dimensions give 13,
            // rows 0 to 12, with selections on rows 8 to 10, row 11 blank and the table header on
            // row 12.
            int rowCount = 8 + journalEntry.HeaderDimensionNames.Count + 2;
            // maxColumn is the table width plus column A: line dimensions plus five fixed columns
            // start at column 1, so 2 line dimensions give 8 and the title merges columns 0 to 7.
            int maxColumn = journalEntry.LineDimensionNames.Count + 6;

            worksheet.Cells[internalOffset, 0].SetStyle(workbook.GetNamedStyle(JournalNumberStyleName));
            worksheet.Cells.Merge(internalOffset, 0, 1, maxColumn);
            worksheet.Cells[internalOffset, 0].Value = journalEntry.Descriptor.EntryNumber;

            Style labelStyle = workbook.GetNamedStyle(JournalLabelStyleName);
            Style dateTimeStyle = workbook.GetNamedStyle(JournalDateTimeStyleName);

            //Headers:
            worksheet.Cells.CreateRange(2 + internalOffset, 0, rowCount - 2, 1).SetStyle(labelStyle);
            worksheet.Cells[2 + internalOffset, 0].Value = "Status:";
            worksheet.Cells[2 + internalOffset, 1].Value = journalEntry.Descriptor.Status.GetDisplayName();

            worksheet.Cells[3 + internalOffset, 0].Value = "Updated:";
            worksheet.Cells[3 + internalOffset, 1].Value = journalEntry.Descriptor.LastUpdated;
            worksheet.Cells[3 + internalOffset, 1].SetStyle(dateTimeStyle);
            worksheet.Cells.Merge(3 + internalOffset, 1, 1, maxColumn - 1);

            worksheet.Cells[4 + internalOffset, 0].Value = "Group:";
            worksheet.Cells[4 + internalOffset, 1].Value = journalEntry.Descriptor.Group;

            worksheet.Cells[5 + internalOffset, 0].Value = "Author:";
            worksheet.Cells[5 + internalOffset, 1].Value = journalEntry.Descriptor.LastAuthor;

            worksheet.Cells[6 + internalOffset, 0].Value = "Description:";
            worksheet.Cells[6 + internalOffset, 1].Value = journalEntry.Descriptor.Description;
            Style descriptionStyle = worksheet.Cells[6, 1].GetStyle();
            descriptionStyle.IsTextWrapped = true;
            worksheet.Cells[6 + internalOffset, 1].SetStyle(descriptionStyle);
            worksheet.Cells.Merge(6 + internalOffset, 1, 1, maxColumn - 1);

            int currentRow = 8;
            foreach (string headerDimensionName in journalEntry.HeaderDimensionNames)
            {
                worksheet.Cells[currentRow + internalOffset, 0].Value = headerDimensionName + ":";
                // HeaderSelections is indexed by each name in HeaderDimensionNames, so it must
                // hold a value for every one of them.
                worksheet.Cells[currentRow + internalOffset, 1].Value = journalEntry.HeaderSelections[headerDimensionName];
                currentRow++;
            }

            // Recomputed from the count so the table header lands one blank row after the
            // selections, row 12 for 3 header dimensions.
            currentRow = 8 + journalEntry.HeaderDimensionNames.Count + 1;
            Style detailsHeaderStyle = workbook.GetNamedStyle(JournalDetailsHeaderStyleName);
            worksheet.Cells.CreateRange(currentRow + internalOffset, 1, 1, journalEntry.LineDimensionNames.Count + 5)
                .SetStyle(detailsHeaderStyle);
            int column = 1;
            foreach (string lineDimension in journalEntry.LineDimensionNames)
            {
                worksheet.Cells[currentRow + internalOffset, column].Value = lineDimension;
                column++;
            }

            worksheet.Cells[currentRow + internalOffset, column].Value = "Pre-Adjusted";
            worksheet.Cells[currentRow + internalOffset, column + 1].Value = "DR Amount";
            worksheet.Cells[currentRow + internalOffset, column + 2].Value = "CR Amount";
            worksheet.Cells[currentRow + internalOffset, column + 3].Value = "Post-Adjusted";
            worksheet.Cells[currentRow + internalOffset, column + 4].Value = "Notes";

            currentRow++;

            int tableStartRow = currentRow;
            bool alternator = true;
            Style detailsRowStyle0 = workbook.GetNamedStyle(JournalDetailsRowStyleName0);
            Style detailsRowStyle1 = workbook.GetNamedStyle(JournalDetailsRowStyleName1);

            // Debit and credit are summed as lines are written; the totals row shows both and
            // their difference, so 150 debit and 100 credit give 50.
            double totalDebit = 0;
            double totalCredit = 0;
            foreach (JournalEntryLineDto journalLine in journalEntry.Lines)
            {
                column = 1;
                foreach (string lineDimension in journalEntry.LineDimensionNames)
                {
                    // LineSelections is indexed by each line dimension name, so every line needs a
                    // value for each one.
                    worksheet.Cells[currentRow + internalOffset, column].Value = journalLine.LineSelections[lineDimension];
                    column++;
                }

                worksheet.Cells[currentRow + internalOffset, column].Value = journalLine.PreAdjAmount;
                worksheet.Cells[currentRow + internalOffset, column + 1].Value = journalLine.DebitAmount;
                worksheet.Cells[currentRow + internalOffset, column + 2].Value = journalLine.CreditAmount;
                worksheet.Cells[currentRow + internalOffset, column + 3].Value = journalLine.PostAdjAmount;
                worksheet.Cells[currentRow + internalOffset, column + 4].Value = journalLine.Comment;
                totalDebit += journalLine.DebitAmount;
                totalCredit += journalLine.CreditAmount;

                worksheet.Cells.CreateRange(currentRow + internalOffset, 1, 1, journalEntry.LineDimensionNames.Count + 5)
                    .SetStyle(alternator ? detailsRowStyle0 : detailsRowStyle1);

                currentRow++;
                alternator = !alternator;
            }

            // The totals row sits directly below the last line; with no lines, column is still 1
            // plus the line dimension count, so totals stay under their headers.
            worksheet.Cells[currentRow + internalOffset, column + 1].Value = totalDebit;
            worksheet.Cells[currentRow + internalOffset, column + 2].Value = totalCredit;
            worksheet.Cells[currentRow + internalOffset, column + 3].Value = totalDebit - totalCredit;

            Style amountStyle = workbook.GetNamedStyle(JournalAmountStyleName);
            // The number format covers Pre-Adjusted through Post-Adjusted for every line plus the
            // totals row.
            worksheet.Cells.CreateRange(tableStartRow + internalOffset, 1 + journalEntry.LineDimensionNames.Count,
                    journalEntry.Lines.Count + 1, 4)
                .ApplyStyle(amountStyle, new StyleFlag { NumberFormat = true });

            Style subtotalStyle = workbook.GetNamedStyle(JournalSubtotalStyleName);
            // Only borders are taken from the subtotal style, and only on the DR and CR total
            // cells.
            worksheet.Cells.CreateRange(currentRow + internalOffset, 1 + journalEntry.LineDimensionNames.Count + 1, 1, 2)
                .ApplyStyle(subtotalStyle, new StyleFlag { Borders = true });

            worksheet.AutoFitColumns(0, maxColumn);
            PageSetup workbookPageSetup = worksheet.PageSetup;
            workbookPageSetup.FitToPagesWide = 1;
            // With one sheet per entry the whole block down to the table header repeats on each
            // printed page; stacked entries instead fit the sheet to as many pages tall as there
            // are entries.
            if (!multiplePerPageOrSheet)
            {
                workbookPageSetup.PrintTitleRows = $"1:{rowCount}";
            }
            else
            {
                workbookPageSetup.FitToPagesTall = journalEntries.Count;
            }

            // In stacked mode the print area starts at row 0 and is reset for each entry on the
            // same sheet, so the last entry's setting covers the whole sheet.
            Range printRange = worksheet.Cells.CreateRange(0, 0, internalOffset + rowCount + journalEntry.Lines.Count + 2,
                maxColumn + 1);
            workbookPageSetup.PrintArea = printRange.RefersTo;
            workbookPageSetup.Orientation = PageOrientationType.Portrait;
        }

        workbook.Worksheets.RemoveAt(placeholderWorksheet.Index);

        return workbook;
    }

    private Workbook GenerateExcelSummaryWorkbookFromDescriptors(string cubeName,
        List<JournalEntryDescriptorDto> journalEntryDescriptors)
    {
        using Stream excelTemplateStream = GetJournalExportExcelTemplate();
        Workbook workbook = new Workbook(excelTemplateStream);
        Worksheet placeholderWorksheet = workbook.Worksheets[0];

        int worksheetIndex = workbook.Worksheets.Add(SheetType.Worksheet);
        Worksheet worksheet = workbook.Worksheets[worksheetIndex];
        worksheet.Name = AsposeUtils.MakeValidSheetName(workbook, worksheet, "Journal Summary");

        Style dateTimeStyle = workbook.GetNamedStyle(JournalDateTimeStyleName);
        Style summaryRowStyle0 = workbook.GetNamedStyle(JournalDetailsRowStyleName0);
        Style summaryRowStyle1 = workbook.GetNamedStyle(JournalDetailsRowStyleName1);
        Style summaryHeaderStyle = workbook.GetNamedStyle(JournalDetailsHeaderStyleName);

        // Fixed seven-column table: header on row 0 and one row per descriptor from row 1, with
        // the same cube name on every row.
        worksheet.Cells[0, 0].Value = "Number";
        worksheet.Cells[0, 1].Value = "Author";
        worksheet.Cells[0, 2].Value = "Time";
        worksheet.Cells[0, 3].Value = "Cube";
        worksheet.Cells[0, 4].Value = "Status";
        worksheet.Cells[0, 5].Value = "Group";
        worksheet.Cells[0, 6].Value = "Description";

        worksheet.Cells.CreateRange(0, 0, 1, 7).SetStyle(summaryHeaderStyle);

        int row = 1;
        bool alternator = true;

        foreach (JournalEntryDescriptorDto journalEntryDescriptor in journalEntryDescriptors)
        {
            worksheet.Cells.CreateRange(row, 0, 1, 7).SetStyle(alternator ? summaryRowStyle0 : summaryRowStyle1);

            worksheet.Cells[row, 0].Value = journalEntryDescriptor.EntryNumber;
            worksheet.Cells[row, 1].Value = journalEntryDescriptor.LastAuthor;
            worksheet.Cells[row, 2].Value = journalEntryDescriptor.LastUpdated;
            worksheet.Cells[row, 3].Value = cubeName;
            worksheet.Cells[row, 4].Value = journalEntryDescriptor.Status.GetDisplayName();
            worksheet.Cells[row, 5].Value = journalEntryDescriptor.Group;
            worksheet.Cells[row, 6].Value = journalEntryDescriptor.Description;
            Style style = worksheet.Cells[row, 6].GetStyle();
            style.IsTextWrapped = true;
            worksheet.Cells[row, 6].SetStyle(style);
            // Only the template's custom date format is copied onto the cell's own style, so the
            // striped row fill stays while the timestamp is formatted.
            Style dateTimeStyle2 = worksheet.Cells[row, 2].GetStyle();
            dateTimeStyle2.Custom = dateTimeStyle.Custom;
            worksheet.Cells[row, 2].SetStyle(dateTimeStyle2);

            alternator = !alternator;
            row++;
        }

        // Columns are autofitted before column 6 is fixed at width 100, so the description keeps
        // that width, and rows are autofitted last so wrapped descriptions get the height they
        // need at it.
        worksheet.AutoFitColumns(0, 6);
        // These ranges start at row 1 and span row + 1 rows, reaching two rows past the last
        // descriptor, and add only number format or wrapping to the existing styles.
        worksheet.Cells.CreateRange(1, 2, row + 1, 1)
            .ApplyStyle(dateTimeStyle, new StyleFlag { NumberFormat = true });
        Range wrapRange = worksheet.Cells.CreateRange(1, 6, row + 1, 1);
        Style wrapStyle = new CellsFactory().CreateStyle();
        wrapStyle.IsTextWrapped = true;
        wrapRange.ApplyStyle(wrapStyle, new StyleFlag { WrapText = true });
        worksheet.Cells.SetColumnWidth(6, 100);
        worksheet.AutoFitRows(0, row);
        PageSetup worksheetPageSetup = worksheet.PageSetup;
        worksheetPageSetup.FitToPagesWide = 1;
        // Integer division asks for one page height per 25 descriptors, so 60 give 2;
        // PrintTitleRows "1:1" repeats the header row on each page.
        worksheetPageSetup.FitToPagesTall = journalEntryDescriptors.Count / 25;
        Range printRange = worksheet.Cells.CreateRange(0, 0, row + 1, 7);
        worksheetPageSetup.PrintArea = printRange.RefersTo;
        worksheetPageSetup.PrintTitleRows = $"1:1";
        worksheetPageSetup.Orientation = PageOrientationType.Portrait;
        workbook.Worksheets.RemoveAt(placeholderWorksheet.Index);

        return workbook;
    }

    /// <summary>
    /// Opens the embedded template from this assembly; GetManifestResourceStream returns null when
    /// no resource has that name, and callers dispose the stream.
    /// </summary>
    private Stream GetJournalExportExcelTemplate()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        return assembly.GetManifestResourceStream(JournalExportTemplateResourcePath);
    }
}
