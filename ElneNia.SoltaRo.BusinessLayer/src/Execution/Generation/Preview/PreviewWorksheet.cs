/*
 * Builds a preview summary of one runtime worksheet: its parameters, a display name, an extra name
 * part and a parent name. Each name comes from worksheet metadata. Literal text goes through a
 * token replacer that maps each parameter name to that parameter's Display text. Otherwise the
 * code uses the source sheet name or the report name. The extra name part lists the parameter
 * values, not their display texts.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging.Abstractions;

using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;

public class PreviewWorksheet
{
    private readonly RuntimeWorksheetV5 _runtimeWorksheet;

    public string Name { get; }
    public string NameExtra { get; }
    public string ParentName { get; }

    public List<PreviewParameter> Parameters { get; }

    public PreviewWorksheet(RuntimeWorksheetV5 runtimeWorksheet, RuntimeReportV5 runtimeReportV5)
    {
        _runtimeWorksheet = runtimeWorksheet;

        // This is built first because the naming logic below checks whether any parameters exist.
        Parameters = _runtimeWorksheet.Parameters.Select(x => new PreviewParameter(x)).ToList();

        var worksheetNameMetadata = runtimeWorksheet.WorksheetMetadata.GetMetadata<WorksheetNameMetadata>();
        //Tokenize Worksheet name literal texts
        var tokenReplacer = new SheetTokenReplacerV5(_runtimeWorksheet.Parameters.ToDictionary(
            x => x.Name,
            x => x.Display
        ), NullLogger.Instance);

        if (worksheetNameMetadata.ValueType == OptionValueTypeEnum.LiteralText)
        {
            Name = tokenReplacer.TokenizeText(worksheetNameMetadata.LiteralValue);
            // When there are no parameters, NameExtra stays null in both branches.
            if (Parameters.Any())
                NameExtra = Parameters.Select(x => x.Value).ToDelimitedList(", ");
        }
        else
        {
            // Both branches use the source sheet name; only NameExtra depends on whether
            // parameters exist.
            if (Parameters.Any())
            {
                Name = _runtimeWorksheet.SourceSheetName;
                NameExtra = Parameters.Select(x => x.Value).ToDelimitedList(", ");
            }
            else
            {
                Name = _runtimeWorksheet.SourceSheetName;
            }
        }

        var worksheetParentNameMetadata = runtimeWorksheet.WorksheetMetadata.GetMetadata<WorksheetParentBookmarkNameMetadata>();
        if (worksheetParentNameMetadata.ValueType == OptionValueTypeEnum.LiteralText)
        {
            ParentName = tokenReplacer.TokenizeText(worksheetParentNameMetadata.LiteralValue);
        }
        else
        {
            // Falls back to "Report" when the report or its name is null.
            ParentName = runtimeReportV5?.Name ?? "Report";
        }
    }
}
