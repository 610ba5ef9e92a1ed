/*
 * Captures a configured cell range of one worksheet as an image during distribution and exposes it
 * as a stream. The stored report and sheet ids are first translated through the runtime job's
 * maps. The capture runs only when the current worksheet's source sheet name matches the mapped
 * sheet id, and also the report name when a mapped report id exists. The resulting stream is kept
 * in a field that GetStream returns, while GetValue always yields an empty string.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using System;
using System.Collections.Generic;
using System.IO;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;

public class VariableCodeExcelScreenshot : BaseVariableCode
{
    public override string SerializedName => "VariableCodeExcelScreenshot";

    public override string GetDisplayName()
    {
        return "Screenshot";
    }

    public override string GetComponentViewType()
    {
        return "VariableExcelScreenshotEditorView";
    }


    public string ReportId { get; set; }
    public string SheetId { get; set; }
    public string Range { get; set; }
    public string Scale { get; set; }
    public string ImageType { get; set; } = "Jpeg";
    /// <summary>
    /// Transparency is kept as text; only the exact bool.TrueString value turns it on when the
    /// picture is taken, so the default "False" or any other text leaves it off.
    /// </summary>
    public string ImageTransparency { get; set; } = false.ToString();

    public override string GetDescription()
    {
        if (!GetIsConfigured())
            return "Select Screenshot";
        return $"Screenshot {Range}";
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

        // An empty or unmapped report id skips the report-name check, so a worksheet from any
        // report passes as long as the sheet matches.
        if (!string.IsNullOrEmpty(reportId))
        {
            if (runtimeReport.Name != reportId)
                return;
        }
        if (runtimeWorksheet.SourceSheetName != sheetId)
            return;

        var screenshotStream = streamFactory.CreateStream();
        // Scale falls back to 100 when it is not a whole number: "75" gives 75, while "abc" or an
        // empty value gives 100.
        runtimeWorksheet.State.WorksheetRef.GetPictureOfRange(Range, screenshotStream, ParseIntOr100(Scale), ImageType, ImageTransparency == bool.TrueString);
        // Each matching call replaces the stored stream, so the last matching worksheet processed
        // is the one GetStream returns.
        _variableStream = screenshotStream;
    }

    private Stream _variableStream;
    public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
    {
        throw new NotImplementedException();
    }
    public override Stream GetStream()
    {
        return _variableStream;
    }
    public override string GetValue()
    {
        return string.Empty;
    }

    private static int ParseIntOr100(string input)
    {
        return int.TryParse(input, out var result) ? result : 100;
    }
}
