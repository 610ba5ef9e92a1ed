/*
 * Lays out a report's worksheets in an Aspose.Cells workbook. Runtime worksheets that share list
 * parameters are grouped, each runtime worksheet gets its own workbook sheet, and its parameter
 * values are written into cells, custom properties or pivot filters. Grouping runs first and
 * builds two lists that are matched by index: the sheet groups and their shared list parameters. A
 * second pass finds every group's source sheets and copies any source sheet an earlier group
 * already took. A last pass binds each runtime worksheet's State to its sheet, tags the sheet and
 * applies the parameters.
 */
using Aspose.Cells;

using Azure.Core;

using Microsoft.Extensions.Logging;

using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner;

public partial class JobExecutor : IJobExecutor
{
    /// <summary>
    /// Reads runtimeReport.Worksheets, adds sheet copies to workbook where needed and changes each
    /// runtime worksheet's State; any failure while applying a parameter is rethrown wrapped with
    /// the location and sheet name.
    /// </summary>
    private void GenerateWorksheetsNewWay(RuntimeReportV5 runtimeReport, IArchiveLogger reportLogger, Workbook workbook)
    {
        // Works on a copy so the report's own list is not changed; every pass of the loop removes
        // at least its first sheet, so the loop ends.
        var sheetsToProcess = runtimeReport.Worksheets.ToList();
        // Entry i of worksheetParameterGroups holds the list parameters shared by group i, and is
        // empty for a sheet that has none.
        var workSheetGroups = new List<List<RuntimeWorksheetV5>>();
        var worksheetParameterGroups = new List<List<RuntimeReportParameterV5>>();
        while (sheetsToProcess.Any())
        {
            var thisWorksheet = sheetsToProcess.First();
            var sheetsToCheck = sheetsToProcess.Skip(1).ToList();
            //Parameters that are single or group foreach like multi parameters which report while exists are not combined.
            var thisListParameters = thisWorksheet.Parameters.Where(x => x.SourceIsList).ToList();
            //if no list parameters, leave this in its own category and move on.
            if (!thisListParameters.Any())
            {
                workSheetGroups.Add(new List<RuntimeWorksheetV5>() { thisWorksheet });
                worksheetParameterGroups.Add(new List<RuntimeReportParameterV5>());
                sheetsToProcess.Remove(thisWorksheet);
            }
            else
            {
                //this worksheet has a list of parameter names. find all the worksheets
                //in the report that share that set of list parameters in the same order
                //add them to a group and remove them from the sheets to process
                var worksheetsThatMatch = sheetsToCheck.Where(x => x.HasMatchingParameters(thisListParameters)).ToList();
                // The first sheet leads its group, so groups are ordered by where their first
                // sheet sits in the report. Example: A (list P), B (none), C (matches A) gives
                // groups [A, C] with [P] and [B] with [].
                worksheetsThatMatch = worksheetsThatMatch.Prepend(thisWorksheet).ToList();
                workSheetGroups.Add(worksheetsThatMatch);
                worksheetParameterGroups.Add(thisListParameters);
                sheetsToProcess = sheetsToProcess.Except(worksheetsThatMatch).ToList();
            }
        }
        // Source sheet names already given out as a target. The first runtime worksheet that names
        // a source sheet writes into that sheet itself, and each later one, in any group, gets a
        // copy.
        List<string> alreadyCloned = new List<string>();
        // All copies are made before any group writes, so every copy starts from the unwritten
        // source sheet.
        var preparedClones = new List<Worksheet[]>();
        var preparedSources = new List<List<Worksheet>>();
        for(int i = 0; i < workSheetGroups.Count; i++)
        {
            var currentWorksheetGroup = workSheetGroups[i];
            

            var currentSourceSheetNames = currentWorksheetGroup.Select(x => x.SourceSheetName).ToList();
            // Entries are read by index j against currentSourceSheetNames, so the code relies on
            // getting one sheet per name in the same order.
            var sourceSheetList = workbook.GetWorksheetsByNames(currentSourceSheetNames).ToList();

            var clonedWorksheets = new Worksheet[currentWorksheetGroup.Count];
            // shitty holds the source sheets that still need a copy, and whereShitGoes holds the
            // group positions those copies fill, in the same order.
            List<Worksheet> shitty = new List<Worksheet>();
            List<int> whereShitGoes = new List<int>();
            for (var j = 0; j < currentWorksheetGroup.Count; j++)
            {
                var sourceSheetName = currentSourceSheetNames[j];
                // Example: groups [A, C] then [A]. The first group writes straight into A and C,
                // and the second group's A gets a new copy.
                if (alreadyCloned.Contains(sourceSheetName))
                {
                    shitty.Add(sourceSheetList[j]);
                    whereShitGoes.Add(j);
                }
                else
                {
                    clonedWorksheets[j] = sourceSheetList[j];
                    alreadyCloned.Add(sourceSheetName);
                }
            }
            if (shitty.Any())
            {
                // One call makes the copies for the whole group.
                workbook.Worksheets.AddCopy(shitty.ToArray(), null);
                // The last shitty.Count sheets in the workbook are taken as the new copies, in the
                // order they were passed, and put back at their group positions.
                var oldClones = workbook.Worksheets.Skip(workbook.Worksheets.Count - shitty.Count).ToList();  
                for(var j = 0; j < oldClones.Count; j++)
                {
                    clonedWorksheets[whereShitGoes[j]] = oldClones[j];
                }
            }
            preparedClones.Add(clonedWorksheets);
            preparedSources.Add(sourceSheetList);
        }
        for(int i = 0; i < workSheetGroups.Count; i++)
        {
            var currentWorksheetGroup = workSheetGroups[i];
            var parameterGroup = worksheetParameterGroups[i];
            // Example: Region=East and Segment=Retail give "Region=East|Segment=Retail". This
            // string is logged and stored as RW_SET_PARAMETERS.
            var paramString = parameterGroup.Select(x=>x.Name + "=" + x.Value).ToDelimitedList("|");
            // Cancellation is checked once per group, before any sheet in it is written.
            CancellationTokenUtils.CheckCancel(_cancellationToken);
            reportLogger.LogDebug($"Processing worksheet(s): {currentWorksheetGroup.Select(x => x.SourceSheetName).ToDelimitedList("|")}  in report '{runtimeReport.Name}' for list parameters '{paramString}'");
            var sourceSheetList = preparedSources[i];
            List<Worksheet> clonedWhatnow = preparedClones[i].ToList();
            // RW_SET_ID hashes the joined names and RW_SET_VALUE hashes the joined values, so
            // every sheet in one group gets the same pair. A null name or value counts as empty.
            var hashValue = HashUtils.Hash(parameterGroup.Select(x => x.Name ?? "").ToDelimitedList("|"));
            var parameterValueHash = HashUtils.Hash(parameterGroup.Select(x => x.Value ?? "").ToDelimitedList("|"));
            for (var j = 0; j < currentWorksheetGroup.Count; j++)
            {
                var thisGroupMember = currentWorksheetGroup[j];
                // After this step State points at the copy, or at the source sheet itself, that
                // this member writes to.
                var thisGroupMemberClonedWorksheetName = thisGroupMember.State;
                thisGroupMemberClonedWorksheetName.SetWorksheetRef(clonedWhatnow[j]);
                thisGroupMemberClonedWorksheetName.SourceWorksheetName = sourceSheetList[j].Name;
                // These tags record the parameter set, the source sheet and the report that the
                // sheet was built from.
                thisGroupMemberClonedWorksheetName.WorksheetRef.CustomProperties.Add("RW_SET_ID", hashValue);
                thisGroupMemberClonedWorksheetName.WorksheetRef.CustomProperties.Add("RW_SET_VALUE", parameterValueHash);
                thisGroupMemberClonedWorksheetName.WorksheetRef.CustomProperties.Add("RW_SET_PARAMETERS", paramString);
                thisGroupMemberClonedWorksheetName.WorksheetRef.CustomProperties.Add("RW_ORIGINAL_SHEETNAME", sourceSheetList[j].Name);
                thisGroupMemberClonedWorksheetName.WorksheetRef.CustomProperties.Add("RW_ORIGINAL_REPORTNAME", runtimeReport.Name);
                reportLogger.LogDebug("Worksheet " + sourceSheetList[j].Name + " now named: " + thisGroupMemberClonedWorksheetName.WorksheetRef.Name);
                // Every parameter of the member is applied, not only the list parameters used for
                // grouping.
                foreach (var parameter in thisGroupMember.Parameters)
                {
                    try
                    {
                        string parameterValue = parameter.Value;
                        var parameterDisplay = parameter.Display;
                        // A parameter with neither target, or with no value, is only logged and
                        // skipped.
                        if (string.IsNullOrEmpty(parameter.WorksheetLocation) && string.IsNullOrEmpty(parameter.CustomPropertyLocation))
                        {
                            reportLogger.LogDebug($"Range was not supplied for '{parameter.Name}'");
                            continue;
                        }
                        if (string.IsNullOrEmpty(parameterValue))
                        {
                            reportLogger.LogDebug($"Value was not supplied for '{parameter.Name}'");
                            continue;
                        }
                        //input args shouldn't contain the formula character before they made it here.
                        //Set the custom prop value so that formulas can refer to it later if needed and log the action.
                        if (!string.IsNullOrEmpty(parameter.CustomPropertyLocation))
                        {
                            // A custom property location takes priority and gets the raw value. A
                            // worksheet location beside it gets the Display text with an
                            // apostrophe in front, not the value.
                            thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange("CUSTOMPROP:" + parameter.CustomPropertyLocation, parameterValue);
                            reportLogger.LogDebug($"Setting Custom Prop {parameter.CustomPropertyLocation}={parameterValue}");
                            //a worksheet being defined means we also need to set the cell to the display name.
                            if (!string.IsNullOrEmpty(parameter.WorksheetLocation))
                            {
                                thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange(parameter.WorksheetLocation, "'" + parameterDisplay);
                                reportLogger.LogDebug($"Setting {parameter.WorksheetLocation}={parameterDisplay}");
                            }
                        }
                        //User wants to put a value into a worksheet cell if it isnt centralized in a custom property/can't be.
                        else if (!string.IsNullOrEmpty(parameter.WorksheetLocation))
                        {
                            //Values shouldn't hit this unless escaped. this should only happen if someone is trying to jam formulas into worksheets or custom props.
                            if (parameterValue.StartsWith("=") || parameter.WorksheetLocation.StartsWith($"CUSTOMPROP:"))
                            {
                                // A value that starts with '=', or a location that names a custom
                                // property, is written as it is, without an apostrophe in front.
                                thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange(parameter.WorksheetLocation, parameterValue);
                            }
                            //they arent trying to jam a formula into a worksheet or a custom prop. This must be a pivot.
                            //we need to check if its a valid pivot and then put the value into a filter if so. 
                            else
                            {
                                // A location with exactly one dot is tried as PivotName.FieldName:
                                // "SalesPivot.Region" gives pivot "SalesPivot" and field "Region".
                                // Any other shape, or a missing pivot or field, writes the value
                                // to the cell with an apostrophe in front.
                                var parts = parameter.WorksheetLocation.Split(".");
                                if (parts.Length == 2)
                                {
                                    var pivot = thisGroupMemberClonedWorksheetName.WorksheetRef.PivotTables.FirstOrDefault(x => x.Name == parts[0]);
                                    var pivotPageField = pivot?.PageFields[parts[1]];
                                    var pivotBaseField = pivot?.BaseFields[parts[1]];
                                    if (pivot != null && (pivotPageField != null || pivotBaseField != null))
                                    {
                                        // The pivot is refreshed and calculated before the filter
                                        // changes and again afterwards.
                                        pivot.RefreshData();
                                        pivot.CalculateData();
                                        // If a page field and a base field share the name, the
                                        // page field is used.
                                        if (pivotPageField != null)
                                        {
                                            // Items are matched without regard to case. If none
                                            // matches, the current page item stays as it was.
                                            var index = pivotPageField.Items.Select(x => x.ToLower()).ToList().IndexOf(parameterValue.ToLower());
                                            if (index >= 0)
                                            {
                                                pivotPageField.CurrentPageItem = (short)index;
                                            }
                                        }
                                        else
                                        {
                                            // Any existing filter on the field is cleared first,
                                            // so one caption-equals filter holds the value.
                                            pivot.PivotFilters.ClearFilter(pivotBaseField.BaseIndex);
                                            var newFilter = pivot.PivotFilters.Add(pivotBaseField.BaseIndex, Aspose.Cells.Pivot.PivotFilterType.CaptionEqual);
                                            pivot.PivotFilters[newFilter].AutoFilter.Custom(
                                                0,
                                                FilterOperatorType.Equal,
                                                parameterValue);
                                        }
                                        pivot.RefreshData();
                                        pivot.CalculateData();
                                    }
                                    else
                                    {
                                        thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange(parameter.WorksheetLocation, $"'{parameterValue}");
                                    }
                                }
                                else
                                {
                                    thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange(parameter.WorksheetLocation, $"'{parameterValue}");
                                }
                            }

                            reportLogger.LogDebug($"Setting {parameter.WorksheetLocation}={parameterValue}");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Wraps any failure while applying this parameter with the location,
                        // report and source sheet name.
                        throw new Exception($"The range '{parameter.WorksheetLocation}' on report {runtimeReport.Name}!{thisGroupMember.SourceSheetName} is invalid.", ex);
                    }
                }
                // Joins with '_' the values of parameters that have a non-blank worksheet location
                // and value, and leaves out parameters that only set a custom property. Example:
                // source sheet Summary with values East and Retail gives "Summary_East_Retail".
                string parameterizedStringAppend = string.Join("_", thisGroupMember.Parameters.Where(x => !string.IsNullOrWhiteSpace(x.WorksheetLocation) && !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Value));
                if (!string.IsNullOrEmpty(parameterizedStringAppend))
                {
                    // When no parameter qualifies, ParameterizedOutputNameDefault is not set on
                    // this sheet.
                    thisGroupMemberClonedWorksheetName.WorksheetRef.PutRange("CUSTOMPROP:ParameterizedOutputNameDefault", thisGroupMember.SourceSheetName + "_" + parameterizedStringAppend);
                }

            }
        }

    }
}
