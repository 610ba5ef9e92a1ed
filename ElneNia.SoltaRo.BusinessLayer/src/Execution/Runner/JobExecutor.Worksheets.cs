/*
 * Fills an Aspose.Cells workbook with one sheet per runtime worksheet of a report, then
 * suppresses, names, hides or removes those sheets, and saves the workbook to a stream.
 * GenerateWorksheetsOldWay gives each runtime worksheet a sheet through State.WorksheetRef,
 * reusing the template sheet for the first entry of a group and copying it for the rest. It writes
 * parameter values and set-identifying custom properties onto that sheet. SuppressedWorksheets,
 * RenameWorksheets and DeleteUnnecessaryWorksheets all read State.WorksheetRef, so they rely on
 * that reference already being assigned. SuppressedWorksheets and DeleteUnnecessaryWorksheets can
 * shrink runtimeReport.Worksheets as well as the workbook.
 */
using System;
using System.IO;
using System.Linq;
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Native;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner
{
    public partial class JobExecutor : IJobExecutor
    {
        private void GenerateWorksheetsOldWay(RuntimeReportV5 runtimeReport, IArchiveLogger reportLogger, Workbook workbook)
        {
            // Shared across all groups, starts at -1 and rises once per processed worksheet; its
            // current value is the second argument to CopyWorksheet. In a first group of two,
            // entry 0 leaves it at 0, so entry 1 copies with 0.
            var counter = -1;
            // GroupBy keeps keys in first-appearance order and entries in their original order, so
            // index 0 of each group is the earliest worksheet for that source sheet.
            var groupList = runtimeReport.Worksheets.GroupBy(x => x.SourceSheetName).Select(x => x.ToList()).ToList();

            foreach (var sheetList in groupList)
            {
                // Built from the group's first entry only, so every sheet in the group gets the
                // same RW_SET_ID hash. Groups are never empty, so First cannot throw.
                string setIdList = sheetList.First().Parameters.Where(x => x.SourceIsList).Select(x => x.Name ?? "").ToList().ToDelimitedList("|");

                for (int i = 0; i < sheetList.Count; i++)
                {

                    var runtimeWorksheet = sheetList[i];
                    _cancellationToken.CheckCancel();
                    // Unlike setIdList, this varies per copy because it joins each worksheet's own
                    // list-sourced values, with null treated as empty.
                    var setValue = runtimeWorksheet.Parameters.Where(x => x.SourceIsList).Select(x => x.Value ?? "").ToList().ToDelimitedList("|");
                    reportLogger.LogDebug($"Processing worksheet: {runtimeWorksheet.SourceSheetName}  in report '{runtimeReport.Name}'");
                    // The lookup needs an exact name match; RenameWorksheets changes sheet names
                    // only afterwards.
                    var worksheet = workbook.Worksheets.FirstOrDefault(x => x.Name == runtimeWorksheet.SourceSheetName);

                    if (worksheet is null)
                    {
                        // A missing template stops the whole method, leaving earlier groups
                        // already filled in.
                        throw new Exception("Could not find worksheet " + runtimeWorksheet.SourceSheetName + " in report " + runtimeReport.Name);
                    }
                    // The first entry takes over the template sheet itself; later entries each
                    // work on a fresh copy.
                    if (i > 0)
                    {
                        runtimeWorksheet.State.SetWorksheetRef(workbook.CopyWorksheet(worksheet.Name, counter));
                    }
                    else
                    {
                        runtimeWorksheet.State.SetWorksheetRef(worksheet);
                    }

                    // Stored unhashed, unlike the set id and value; a null Value yields "Name=".
                    var parameterList = runtimeWorksheet.Parameters.Where(x => x.SourceIsList).Select(x => x.Name + "=" + x.Value).ToList().ToDelimitedList("|");

                    // Kept before any rename so RenameWorksheets can still use the template name
                    // as the bookmark for the None option.
                    runtimeWorksheet.State.SourceWorksheetName = worksheet.Name;
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("RW_ORIGINAL_SHEETNAME", worksheet.Name);
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("RW_ORIGINAL_REPORTNAME", runtimeReport.Name);
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("RW_SET_ID", HashUtils.Hash(setIdList));
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("RW_SET_VALUE", HashUtils.Hash(setValue));
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("RW_SET_PARAMETERS", parameterList);


                    counter++;
                    reportLogger.LogDebug("Worksheet now named: " + runtimeWorksheet.State.WorksheetRef.Name);

                    foreach (var parameter in runtimeWorksheet.Parameters)
                    {
                        try
                        {
                            var range = parameter.Value;
                            var paramValue = parameter.Display;

                            // Parameters with neither a cell nor a custom property target are
                            // skipped without error.
                            if (string.IsNullOrEmpty(parameter.WorksheetLocation) && string.IsNullOrEmpty(parameter.CustomPropertyLocation))
                            {
                                reportLogger.LogDebug("Range was not supplied for '" + parameter.Name + "'");
                                continue;
                            }

                            // The check is on Value, not Display, so a parameter with only a
                            // display text is also skipped.
                            if (string.IsNullOrEmpty(range))
                            {
                                reportLogger.LogDebug("Value was not supplied for '" + parameter.Name + "'");
                                continue;
                            }

                            if (!string.IsNullOrEmpty(parameter.CustomPropertyLocation)) // We will use any custom property before putting in in the worksheet location.
                            {
                                // The custom property gets the raw Value, while the optional cell
                                // below gets Display with an apostrophe prefix. A parameter with
                                // both targets therefore stores two different texts.
                                runtimeWorksheet.State.WorksheetRef.PutRange("CUSTOMPROP:" + parameter.CustomPropertyLocation, range);
                                reportLogger.LogDebug("Setting Custom Prop " + parameter.CustomPropertyLocation + "=" + range);

                                if (!string.IsNullOrEmpty(parameter.WorksheetLocation))
                                {
                                    runtimeWorksheet.State.WorksheetRef.PutRange(parameter.WorksheetLocation, "'" + paramValue);
                                    reportLogger.LogDebug("Setting " + parameter.WorksheetLocation + "=" + paramValue);
                                }
                            }
                            else if (!string.IsNullOrEmpty(parameter.WorksheetLocation))
                            {
                                // Formulas and custom-property targets are written as given;
                                // anything else gets a leading apostrophe, so "=A1*2" stays as is
                                // and "East" becomes "'East".
                                if (range.StartsWith("=") ||
                                    parameter.WorksheetLocation.StartsWith("CUSTOMPROP:"))
                                {
                                    runtimeWorksheet.State.WorksheetRef.PutRange(parameter.WorksheetLocation, range);
                                }
                                else
                                {
                                    runtimeWorksheet.State.WorksheetRef.PutRange(parameter.WorksheetLocation, "'" + range);
                                }

                                reportLogger.LogDebug("Setting " + parameter.WorksheetLocation + "=" + range);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure while writing a parameter ends processing of this sheet
                            // and all later ones. The message names the worksheet location even
                            // when the custom property write failed.
                            throw new Exception($"The range '{parameter.WorksheetLocation}' on report {runtimeReport.Name}!{runtimeWorksheet.SourceSheetName} is invalid.", e);
                        }
                    }

                    // Joins the Values of parameters that have a cell target and a non-blank
                    // value, whether or not they come from a list. With source sheet "Sales" and
                    // values "East" and "Q1", the default name becomes "Sales_East_Q1". Parameters
                    // with only a custom property target add nothing.
                    var desig = runtimeWorksheet.Parameters.Where(x => !string.IsNullOrWhiteSpace(x.WorksheetLocation) && !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Value).ToList().ToDelimitedList("_");
                    if (!string.IsNullOrEmpty(desig))
                    {
                        runtimeWorksheet.State.WorksheetRef.PutRange("CUSTOMPROP:ParameterizedOutputNameDefault", runtimeWorksheet.SourceSheetName + "_" + desig);
                    }
                }
            }
        }



        /// <summary>
        /// Removes each sheet whose suppression cell or flag reads as true, from both the workbook
        /// and the report's worksheet list.
        /// </summary>
        private void SuppressedWorksheets(Workbook workbook, RuntimeReportV5 runtimeReport, ILogger logger)
        {
            foreach (var runtimeWorksheet in runtimeReport.Worksheets.ToList()) // We'll need to clone the list so we can remove worksheets.
            {
                var suppressionMetadata = runtimeWorksheet.WorksheetMetadata.GetMetadata<WorksheetSuppressionMetadata>();

                // Automatic reads the flag that the datasource leaves on the sheet ("true" when it wrote no data).
                var location = suppressionMetadata.Mode == SuppressionOptionsEnum.Automatic ? "CUSTOMPROP:RW4AISUPPRESS" : suppressionMetadata.Location;

                // The None mode, or a non-automatic mode with no location, leaves the sheet
                // untouched.
                if (suppressionMetadata.Mode != SuppressionOptionsEnum.None && !string.IsNullOrEmpty(location))
                {
                    var value = runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(location);
                    logger.LogDebug("Zero Suppression cell " + location + "=" + value);
                    // Only "1" or a value that Boolean.TryParse reads as true, such as "True" in
                    // any letter case, suppresses. A null or empty value keeps the sheet.
                    if (value == "1" || (Boolean.TryParse(value, out var flag) && flag))
                    {
                        try
                        {
                            // The workbook sheet goes first; if that throws, the entry also stays
                            // in the report list. The failure is only logged as a warning and the
                            // loop moves on.
                            workbook.Worksheets.RemoveAt(runtimeWorksheet.State.WorksheetRef.Name);
                            runtimeReport.Worksheets.Remove(runtimeWorksheet);
                        }
                        catch (Exception e)
                        {
                            logger.LogWarning(e, "Problem deleting worksheet " + runtimeWorksheet.State.WorksheetRef.Name + ".");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// For each sheet, sets the bookmark and parent bookmark custom properties and, for the
        /// literal or cell options, the sheet name.
        /// </summary>
        private void RenameWorksheets(Workbook workbook, RuntimeReportV5 runtimeReport, ILogger logger)
        {
            foreach (var runtimeWorksheet in runtimeReport.Worksheets)
            {
                logger.LogDebug("Processing sheet " + runtimeWorksheet.State.WorksheetRef.Name);
                // Tokens resolve to each parameter's Display text; ToDictionary throws if two
                // parameters share a Name.
                var tokenParser = new SheetTokenReplacerV5(runtimeWorksheet.Parameters.ToDictionary(x => x.Name, x => x.Display), logger);

                var sheetNameMetadata = runtimeWorksheet.WorksheetMetadata.GetMetadata<WorksheetNameMetadata>();

                // None records the source name as the bookmark but leaves the sheet name as it
                // is.
                if (sheetNameMetadata.ValueType == OptionValueTypeEnum.None)
                {
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWBOOKMARKNAME", runtimeWorksheet.State.SourceWorksheetName);
                }
                else if (sheetNameMetadata.ValueType == OptionValueTypeEnum.LiteralText && !string.IsNullOrEmpty(sheetNameMetadata.LiteralValue))
                {
                    var literalValue = tokenParser.TokenizeText(sheetNameMetadata.LiteralValue);
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWBOOKMARKNAME", literalValue);
                    runtimeWorksheet.State.WorksheetRef.Name = AsposeUtils.MakeValidSheetName(workbook, runtimeWorksheet.State.WorksheetRef, literalValue);
                }
                else if (sheetNameMetadata.ValueType == OptionValueTypeEnum.CellReference)
                {
                    // If the cell yields null, the location text itself becomes the bookmark and
                    // the name.
                    var value = runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(sheetNameMetadata.Location) ?? sheetNameMetadata.Location;
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWBOOKMARKNAME", value);
                    runtimeWorksheet.State.WorksheetRef.Name = AsposeUtils.MakeValidSheetName(workbook, runtimeWorksheet.State.WorksheetRef, value);
                }
                // Handled independently of the sheet name option. Each branch writes the same text
                // to the custom property and to OutputParentBookmarkName, which defaults to the
                // report name.
                var parentBookmarkNameMetadata = runtimeWorksheet.WorksheetMetadata.GetMetadata<WorksheetParentBookmarkNameMetadata>();

                if (parentBookmarkNameMetadata.ValueType == OptionValueTypeEnum.None)
                {
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWPARENTBOOKMARKNAME", runtimeReport.Name);
                    runtimeWorksheet.State.OutputParentBookmarkName = runtimeReport.Name;
                }
                else if (parentBookmarkNameMetadata.ValueType == OptionValueTypeEnum.LiteralText && !string.IsNullOrEmpty(parentBookmarkNameMetadata.LiteralValue))
                {
                    var literalValue = tokenParser.TokenizeText(parentBookmarkNameMetadata.LiteralValue);
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWPARENTBOOKMARKNAME", literalValue);
                    runtimeWorksheet.State.OutputParentBookmarkName = literalValue;
                }
                else if (parentBookmarkNameMetadata.ValueType == OptionValueTypeEnum.CellReference)
                {
                    var value = runtimeWorksheet.State.WorksheetRef.GetRangeValueOrNull(parentBookmarkNameMetadata.Location) ?? parentBookmarkNameMetadata.Location;
                    runtimeWorksheet.State.WorksheetRef.CustomProperties.Add("CUSTOMPROP:RWPARENTBOOKMARKNAME", value);
                    runtimeWorksheet.State.OutputParentBookmarkName = value;
                }
            }
        }

        /// <summary>
        /// Worksheets marked as not included are hidden in spreadsheet jobs but removed from both
        /// the report list and the workbook for other job types.
        /// </summary>
        protected void DeleteUnnecessaryWorksheets(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, Workbook workbook, ILogger logger)
        {
            logger.LogDebug("Sheet list before delete: " + workbook.Worksheets.Select(x => x.Name).ToDelimitedList(", "));


            // The ToList snapshot allows entries to be removed from runtimeReport.Worksheets
            // inside the loop.
            foreach (var runtimeWorksheet in runtimeReport.Worksheets.Where(w => w.Included == false).ToList())
            {
                try
                {
                    logger.LogDebug("Deleting sheet " + runtimeWorksheet.SourceSheetName + " because it is not included in the output");
                    if (runtimeJob.JobType == JobTypeEnum.Spreadsheet)
                    {
                        runtimeWorksheet.State.WorksheetRef.VisibilityType = VisibilityType.Hidden;
                    }
                    else
                    {
                        runtimeReport.Worksheets.Remove(runtimeWorksheet);
                        workbook.Worksheets.RemoveAt(runtimeWorksheet.State.WorksheetRef.Name);
                    }
                }
                catch (Exception e)
                {
                    // Unlike SuppressedWorksheets, a failure here is rethrown and stops the
                    // remaining deletions.
                    throw new Exception("Error deleting worksheet " + runtimeWorksheet.State.WorksheetRef.Name + ".", e);
                }
            }
            logger.LogDebug("Sheet list after delete: " + workbook.Worksheets.Select(x => x.Name).ToDelimitedList(", "));
        }



        /// <summary>
        /// Saves to a stream from the factory and returns it; any failure is rethrown with the
        /// workbook's file name.
        /// </summary>
        private Stream SaveDestinationWorkbook(Workbook workbook, ILogger logger, StreamFactory streamFactory)
        {
            logger.LogTrace("Save Workbook Begin");
            var stream = streamFactory.CreateStream();

            try
            {
                // Refreshes Aspose's document properties that are linked to workbook content
                // before saving, so they reflect the final sheets.
                workbook.UpdateLinkedDocumentProperties();
                // Workbooks with macros are saved as xlsm, all others as xlsx.
                workbook.Save(stream, workbook.HasMacro ? SaveFormat.Xlsm : SaveFormat.Xlsx);
                stream.Rewind();
            }
            catch (Exception e)
            {
                throw new Exception("Error Saving " + workbook.FileName + ".", e);
            }
            logger.LogTrace("Save Workbook End");

            return stream;
        }


    }



}
