/*
 * Reads text from a configured range of one worksheet during distribution and accumulates it as
 * the variable's value. As with the screenshot variable, report and sheet ids are mapped through
 * the runtime job, and the worksheet must match before GetCommentaryFromRange is called. That
 * static helper returns a custom property value, an HTML export of the range, or the range's
 * non-empty display strings joined by newlines, optionally wrapped in a styled span. Text from
 * each matching worksheet is appended on a new line to the field that GetValue returns.
 */
using Aspose.Cells;
using HtmlAgilityPack;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;

public class VariableCodeExcelValue : BaseVariableCode
{
    public override string SerializedName => "VariableCodeExcelValue";

    public override string GetDisplayName()
    {
        return "Cell Value";
    }

    public override string GetComponentViewType()
    {
        return "VariableExcelValueEditorView";
    }


    public string ReportId { get; set; }
    public string SheetId { get; set; }
    public string Range { get; set; }
    public string HtmlTable { get; set; }
    public string UseCellFormatting { get; set; }
    public override string GetDescription()
    {
        // Both branches return the same placeholder when unconfigured; only the configured
        // description differs.
        if (HtmlTable == bool.TrueString)
        {
            if (!GetIsConfigured())
                return "Select Value";
            return $"HTML Table Range {Range}";
        }
        else
        {
            if (!GetIsConfigured())
                return "Select Value";
            return $"Cell {Range}";
        }
    }

    public override bool GetIsConfigured()
    {
        if (string.IsNullOrEmpty(ReportId))
            return false;

        if (string.IsNullOrEmpty(SheetId))
            return false;

        if (string.IsNullOrEmpty(Range))
            return false;

        return true;
    }

    public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
    {
        var reportId = runtimeJob.ReportIdMap.GetValueOrDefault(ReportId);
        var sheetId = runtimeJob.SheetIdMap.GetValueOrDefault(SheetId);

        // An empty or unmapped report id skips the report-name check, leaving only the sheet
        // match.
        if (!string.IsNullOrEmpty(reportId))
        {
            if (runtimeReport.Name != reportId)
                return;
        }
        if (runtimeWorksheet.SourceSheetName != sheetId)
            return;

        var value = GetCommentaryFromRange(runtimeWorksheet.State.WorksheetRef, Range, HtmlTable == bool.TrueString, UseCellFormatting == bool.TrueString);
        // Null or empty results, including the empty string returned after a failed read, leave
        // the stored value unchanged.
        if (string.IsNullOrEmpty(value))
            return;

        // Only a value equal to the whole accumulated text is skipped: with "A" stored, a new "A"
        // is dropped, but with "A" and "B" stored, a new "A" is appended again.
        if (value == _variableValue)
            return;

        // The first value is stored as is, and later ones are joined with Environment.NewLine, so
        // "A" followed by "B" gives "A", a newline, then "B".
        _variableValue = string.IsNullOrEmpty(_variableValue) ? value : _variableValue + Environment.NewLine+ value;
    }

    private string _variableValue;
    public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
    {
        throw new NotImplementedException();
    }
    public override string GetValue()
    {
        return _variableValue;
    }

    /// <param name="address">A1 NotationResult "A1", A1 notation with dimension "Sheet1!A1", Custom Property "CUSTOMPROP:CUSTOM_PROPERTY"</param>
    public static string GetCommentaryFromRange(Worksheet worksheet, string address, bool asHtml, bool useCellFormatting)
    {
        if (string.IsNullOrEmpty(address))
        {
            return null;
        }

        // The prefix check is case-sensitive; the remaining text names the property, and the
        // null-conditional access returns null when the property lookup yields null.
        if (address.StartsWith("CUSTOMPROP:"))
        {
            var customPropName = address.Replace("CUSTOMPROP:", "");
            var customProp = worksheet.CustomProperties[customPropName];
            return customProp?.Value;
        }

        try
        {
            if (asHtml)
            {
                // A hidden sheet is shown for the export and hidden again after the HTML text has
                // been built.
                var aWasVisible = worksheet.IsVisible;
                if (!aWasVisible)
                    worksheet.IsVisible = true;

                var range = worksheet.GetRangeByNameOrAddress(address);
                // CellArea end coordinates are inclusive, hence the minus one: a range starting at
                // row 2 with 3 rows ends at row 4.
                var cellArea =
                    CellArea.CreateCellArea(range.FirstRow, range.FirstColumn, range.FirstRow + range.RowCount - 1, range.FirstColumn + range.ColumnCount - 1);

                // The save options export only the active worksheet, so this sheet is made active
                // first.
                worksheet.Workbook.Worksheets.ActiveSheetIndex = worksheet.Index;
                var htmlSaveOptions = new HtmlSaveOptions()
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    ExcludeUnusedStyles = true,
                    ExportDocumentProperties = false,
                    ExportFormula = false,
                    ExportPrintAreaOnly = true,
                    ExportWorksheetProperties = false,
                    ExportSimilarBorderStyle = true,
                    ExportImagesAsBase64 = true,
                    PresentationPreference = false,
                    ExportActiveWorksheetOnly = true,
                    ExportArea = cellArea,
                    ExportDataOptions = (HtmlExportDataOptions)0b_1111_1111,
                    ExportFrameScriptsAndProperties = false,
                    SaveAsSingleFile = true
#pragma warning restore CS0618 // Type or member is obsolete
                };

                using var memStream = new MemoryStream();
                // The whole workbook is saved as HTML, with the options limiting the output to
                // this cell area of the active sheet.
                worksheet.Workbook.Save(memStream, htmlSaveOptions);
                var textContents = memStream.ReadContents();

                //Remove mso-diagonal because Chrome seems to freak out with pure black in certain circumstances and compress
                //the content height to the point where the border rendering isn't possible. Must be a bug in Chrome.
                textContents = Regex.Replace(textContents, "^.*mso-diagonal.*$", "", RegexOptions.Multiline);
                try
                {
                    // Keeps only the first style element followed by the body content; if parsing
                    // throws, the unparsed text is used instead.
                    var doc = new HtmlDocument();
                    doc.LoadHtml(textContents);
                    var styleSection = doc.DocumentNode.SelectSingleNode("//style")?.OuterHtml;
                    var bodyHtml = doc.DocumentNode.SelectSingleNode("//body")?.InnerHtml;
                    textContents = styleSection + bodyHtml;
                }
                catch (Exception ex)
                {
                }

                // Drops anything before the first style tag; text without one is returned whole.
                var results = textContents.IndexOf("<style>");
                if (results >= 0)
                {
                    textContents = textContents.Substring(results);
                }

                if(!aWasVisible)
                    worksheet.IsVisible = false;

                return textContents;
            }
            else
            {
                // On the plain-text path, each cell's display string is taken, empty ones are
                // dropped, and the rest are joined by newlines.
                var range = worksheet.GetRangeByNameOrAddress(address);
                var cells = range.GetCells().Select(x => x.DisplayStringValue).ToList();
                var commentary = string.Join(Environment.NewLine, cells.Where(x => !string.IsNullOrEmpty(x)));
                if (useCellFormatting)
                {
                    // The range's first cell alone sets the color and weight for all of the text;
                    // when that cell is missing, the workbook's default style is used.
                    var cell0 = range.GetCellOrNull(0, 0);
                    var cellStyle = cell0?.GetDisplayStyle() ?? worksheet.Workbook.DefaultStyle;
                    // The color is written as hex RGB, so R=255, G=0, B=16 gives #FF0010.
                    var fontColor = $"#{cellStyle.Font.Color.R:X2}{cellStyle.Font.Color.G:X2}{cellStyle.Font.Color.B:X2}";
                    var fontWeight = cellStyle.Font.IsBold ? "bold" : "inherit";

                    // The text is HTML-encoded before it is wrapped, so cell content cannot add
                    // markup, and its newlines stay as plain characters inside the span.
                    commentary = $"<span style='color:{fontColor}; font-weight:{fontWeight}'>{WebUtility.HtmlEncode(commentary)}</span>";
                }
                return commentary;
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading yields an empty string, which ProcessForDistribution
            // treats as no value.
            return string.Empty;
        }
    }
}
