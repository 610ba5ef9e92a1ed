/*
 * Carries one job run through serialization: settings, parameters, reports with their worksheets,
 * metadata and global variables are written by Json.NET. The JobStepStatus is not written; it is
 * rebuilt from Id and NameForLogging in the main constructor and again after deserialization.
 * SetWorksheetOrder regroups worksheets across all reports by the values of the collate
 * parameters. SetUniqueName derives a file-safe name from the burst index, the cycle counter, the
 * job name and the contact. CleanUpExecutionReferences passes down to each report and worksheet to
 * drop per-run streams and sheet references.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeJobV5
{
    public RuntimeJobV5(
        string nameForLogging,
        List<RuntimeParameterValueV5> parameters,
        List<GlobalVariableItem> globalVariables
    )
    {
        // Id must be set before JobStepStatus is built, because the status is created from it.
        Id = Utility.CreateId();
        NameForLogging = nameForLogging;
        JobStepStatus = new JobStepStatus(Id, NameForLogging);
        Parameters = parameters;
        GlobalVariables = globalVariables;
    }

    /// <summary>
    /// Leaves Id and JobStepStatus unset; Json.NET fills the properties and then
    /// OnDeserializedMethod builds the status.
    /// </summary>
    public RuntimeJobV5() { }

    [JsonProperty]
    public string Id { get; private set; }

    [JsonProperty]
    public DateTime Now { get; set; }

    [JsonProperty]
    public string Name { get; set; }

    [JsonProperty]
    public string NameForLogging { get; private set; }

    [JsonProperty]
    public string UniqueName { get; private set; }

    [JsonProperty]
    public JobTypeEnum JobType { get; set; }

    [JsonProperty]
    public int Order { get; set; }

    [JsonProperty]
    public string OutputFileName { get; set; }

    [JsonProperty]
    public string JobPath { get; set; }

    [JsonProperty]
    public JobStepOutputFileType OutputFileType { get; set; }

    [JsonProperty]
    public SourceFileDescriptor PowerPointTemplateFile { get; set; }

    [JsonProperty]
    public List<string> DestinationTypes { get; set; }

    [JsonProperty]
    public List<string> CollateParameterNames { get; set; }

    [JsonProperty]
    public List<RuntimeParameterValueV5> Parameters { get; private set; } = [];

    [JsonProperty]
    public int BurstSetEntryIndex { get; set; }

    [JsonProperty]
    public SerializableMetadataModel JobMetadata { get; set; }

    [JsonProperty]
    public SerializableMetadataModel ContactMetadata { get; set; }

    [JsonProperty]
    public List<RuntimeReportV5> Reports { get; private set; } = [];

    [JsonProperty]
    public List<SavePropertyStorageBag> SaveDistributorMetadata { get; set; }

    [JsonProperty]
    public bool EnabledTrackingSheetFlag { get; set; }

    [JsonProperty]
    public bool AutoRemoveSharedFormulas { get; set; }

    [JsonProperty]
    public List<IVariableCode> Variables { get; set; }

    [JsonProperty]
    public Dictionary<string, string> ReportIdMap { get; set; }

    [JsonProperty]
    public Dictionary<string, string> SheetIdMap { get; set; }

    [JsonProperty]
    public SaveJobModelRw SaveJobModelRw { get; set; }

    [JsonProperty]
    public SaveContactModel SaveContactModel { get; set; }

    [JsonPropertyAttribute]
    public List<GlobalVariableItem> GlobalVariables { get; private set; } = [];

    [JsonIgnore]
    public JobStepStatus JobStepStatus { get; set; }

    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
        // JobStepStatus is JsonIgnore, so after deserialization it is rebuilt from the restored Id
        // and NameForLogging.
        JobStepStatus = new JobStepStatus(Id, NameForLogging);
    }

    public PropertyStorage GetDistributorMetadata()
    {
        // Wraps the stored bags in a new PropertyStorage on each call.
        return new PropertyStorage(SaveDistributorMetadata);
    }

    public void SetDistributorMetadata(List<SavePropertyStorageBag> distributorMetadata)
    {
        SaveDistributorMetadata = distributorMetadata;
    }

    /// <summary>
    /// Example: sheets at orders 0, 1 (Region=A), 2 (Region=B) and 3, with the job's Region values
    /// [B, A]. The first match is at 1, so start is 1 and every sheet at 1 or higher moves up by 2,
    /// giving 3, 4 and 5. Then B's sheet takes 1 and A's sheet takes 2, so the final orders are 0,
    /// 2, 1 and 5. Gaps in the order are left as they are.
    /// </summary>
    public void SetWorksheetOrder()
    {
        var distinctCollateParameters = CollateParameterNames;
        if (!distinctCollateParameters.Any())
        {
            return;
        }

        // The sort happens once here; later collate passes keep this order even after indexes
        // change.
        var allWorksheets = Reports
            .SelectMany(x => x.Worksheets)
            .OrderBy(x => x.State.RuntimeIndexOrder)
            .ToList();

        // move all sheets for specific collate parameters
        foreach (var collateParameterName in distinctCollateParameters)
        {
            var sheetsWithCollateParameter = allWorksheets
                .Where(x => x.Parameters.Any(y => y.Name == collateParameterName))
                .ToList();

            if (!sheetsWithCollateParameter.Any())
            {
                continue;
            }

            var collateParameterValue = Parameters.FirstOrDefault(x =>
                x.Name == collateParameterName
            );

            if (collateParameterValue is null)
            {
                continue;
            }

            // This is the matching sheet with the lowest order at entry, which fixes where the
            // group starts.
            var firstSheet = sheetsWithCollateParameter.First();

            var startOrderIndex = firstSheet.State.RuntimeIndexOrder;

            // make room for sheets with all the parameters values
            allWorksheets
                .Where(x => x.State.RuntimeIndexOrder >= firstSheet.State.RuntimeIndexOrder)
                .ToList()
                .ForEach(x =>
                {
                    // Shifting by the match count frees that many slots. Matched sheets are
                    // shifted too, so a sheet whose value is not in the job's Values keeps its
                    // shifted index.
                    x.State.RuntimeIndexOrder += sheetsWithCollateParameter.Count;
                });

            // Sheets are placed in the order of the job parameter's Values, then in list order
            // within each value.
            foreach (var parameterValue in collateParameterValue.Values)
            {
                foreach (
                    var sheetWithCollateParam in sheetsWithCollateParameter.Where(x =>
                        x.Parameters.First(y => y.Name == collateParameterName).Value
                        == parameterValue
                    )
                )
                {
                    sheetWithCollateParam.State.RuntimeIndexOrder = startOrderIndex;
                    startOrderIndex++;
                }
            }
        }
    }

    public void CleanUpExecutionReferences()
    {
        Reports.ForEach(x => x.CleanUpExecutionReferences());
    }

    public void SetUniqueName(int cycleJobCtr)
    {
        // Example: BurstSetEntryIndex 3, cycleJobCtr 2, Name "Sales" and contact "North" give
        // "3_2-Sales_North". With cycleJobCtr 0 and no contact, the result is "3-Sales".
        var uniqueNameBase =
            cycleJobCtr > 0 ? $"{BurstSetEntryIndex}_{cycleJobCtr}" : $"{BurstSetEntryIndex}";

        // Order takes the cycle counter itself, not the burst index.
        Order = cycleJobCtr;
        UniqueName = Utility.MakeValidFilename(
            $@"{uniqueNameBase}-{Name}{
                    (SaveContactModel != null ? "_" : "")
                }{SaveContactModel?.Name}"
        );
    }
}
