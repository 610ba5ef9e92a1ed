/*
 * Renders a named chart, or a cell range, from one source worksheet into an image stream during
 * report distribution. ProcessForDistribution is called with a report and worksheet. Only when
 * both match the configured ReportId and SheetId, translated to names through the job's maps, does
 * it ask the worksheet to draw into a new stream. A successful draw is kept and returned by
 * GetStream. GetValue always gives empty text, so the stream is the only output, and contribution
 * runs throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
        public class VariableCodeExcelChart : BaseVariableCode
        {
                /// <summary>
                /// Null until a matching worksheet yields an image; a later successful match
                /// replaces it.
                /// </summary>
                private Stream _variableStream;

                public override string SerializedName => nameof(VariableCodeExcelChart);

                public override string GetDisplayName()
                        => "Chart";

                public override string GetComponentViewType()
                        => "VariableExcelChartEditorView";

                public string ReportId { get; set; }

                public string SheetId { get; set; }

                public string ChartName { get; set; }
                public string Range { get; set; }

                public string Scale { get; set; }

                public override string GetDescription()
                {
                        if (!GetIsConfigured())
                                return "Select Chart";

                        if (!string.IsNullOrEmpty(ChartName))
                                return "Chart " + ChartName;

                        if (!string.IsNullOrEmpty(Range))
                                return "Chart " + Range;

                        return "Select Chart";
                }

                /// <summary>
                /// Needs a report, a sheet, and at least one of Range or ChartName. For example,
                /// ReportId "r", SheetId "s" and Range "A1:D10" count as configured with no
                /// ChartName.
                /// </summary>
                public override bool GetIsConfigured()
                {
                        if (string.IsNullOrEmpty(ReportId))
                                return false;
                        if (string.IsNullOrEmpty(SheetId))
                                return false;
                        if (string.IsNullOrEmpty(Range) && string.IsNullOrEmpty(ChartName))
                                return false;
                        return true;
                }

                public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
                {
                        // GetValueOrDefault gives null for an id missing from the map, so an
                        // unmapped report id behaves like "any report"; an unmapped sheet id gives
                        // a null sheetName.
                        var reportName = runtimeJob.ReportIdMap.GetValueOrDefault(ReportId);
                        var sheetName = runtimeJob.SheetIdMap.GetValueOrDefault(SheetId);

                        // if reportName is null, then treat it as if the variable was in that report
                        if (string.IsNullOrEmpty(reportName) || runtimeReport.Name == reportName)
                        {
                                // check if current worksheet has the correct chart
                                if (runtimeWorksheet.SourceSheetName == sheetName)
                                {
                                        // The stream is created before drawing and is kept only if
                                        // the call reports that it produced an image.
                                        var stream = streamFactory.CreateStream();

                                        // ChartName takes precedence over Range when both are set.
                                        var isImage = runtimeWorksheet.State.WorksheetRef.GetPictureOrChartImage(
                                                string.IsNullOrEmpty(ChartName) ? Range : ChartName,
                                                stream,
                                                ParseIntOr100(Scale));

                                        if (isImage)
                                        {
                                                _variableStream = stream;
                                        }
                                }
                        }
                }

                public override void ProcessForContribution(ElneNia.SoltaRo.Plugin.Common.Application.Variables.IDataCollectionVariableInfo variableInfo)
                {
                        throw new NotSupportedException();
                }

                /// <summary>
                /// Returns null when no matching worksheet produced an image.
                /// </summary>
                public override Stream GetStream() => _variableStream;

                public override string GetValue()
                {
                        return string.Empty;
                }

                /// <summary>
                /// Scale "150" gives 150, while null, "" or "abc" fall back to 100; the parsed
                /// number is passed straight to the draw call.
                /// </summary>
                static int ParseIntOr100(string input)
                        => int.TryParse(input, out var res) ? res : 100;
        }
}
