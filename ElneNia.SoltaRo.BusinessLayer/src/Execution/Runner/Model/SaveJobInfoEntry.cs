/*
 * Records the outcome of one job run in a serializable form. The constructor copies settings from
 * the job configuration and timing and state from the live job state, turns exceptions into
 * error-detail strings and counts finished steps. StatusFilter and Status derive display text from
 * the success flag, the warning flag and the step counts. ProduceJobLogReport renders the same
 * data, optionally with per-result lines, as a plain-text log.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

public class SaveJobInfoEntry : ISerializableType
{
    public string SerializedName => "SaveJobInfoEntry";

    public string SourceJobId { get; set; }
    public string Name { get; set; }
    public string ExecutionId { get; set; }
    public JobInfoModeEnum JobInfoMode { get; set; }
    public InvocationMethodEnum InvocationMethod { get; set; }
    public string ScheduleId { get; set; }
    public bool TestMode { get; set; } = false;

    public bool VerboseLogging { get; set; }
    public bool TraceLogging { get; set; }

    public bool HoldForDelivery { get; set; }
    public bool QATestMode { get; set; } = false;
    public string NotificationEmail { get; set; }
    public bool NotificationFailureOnly { get; set; }
    public DateTime Created { get; set; }
    public JobStatusStateEnum StateEnum { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool Success { get; set; }
    public bool Warnings { get; set; }
    public TimeSpan Elapsed { get; set; }
    public string TestStatusMessage { get; set; }
    public string TestStatusFilter { get; set; }
    /// <summary>
    /// For example, with warnings and 3 finished steps out of 5, this reads "Warnings - 3 of 5
    /// tasks completed".
    /// </summary>
    public string Status => this.StatusFilter + " - " + this.StepsComplete + " of " + this.StepsTotal + " tasks completed";
    public string StatusFilter
    {
        get
        {
            // Failure outranks warnings: an entry with Success false reads Failure even when
            // Warnings is true.
            if (!Success)
                return "Failure";
            if (Warnings)
                return "Warnings";
            return "Success";
        }
    }
    public List<string> ErrorDetails { get; set; }
    public HistoryCompareResult TestResults { get; set; }
    public int StepsTotal { get; set; }

    public int StepsComplete { get; set; }

    /// <summary>
    /// Leaves every member at its default, so ErrorDetails is null until assigned.
    /// </summary>
    public SaveJobInfoEntry()
    {
        
    }

    public SaveJobInfoEntry(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, bool success, bool warnings, List<Exception> errors)
    {
        SourceJobId = jobConfiguration.SourceJobId;
        Name = jobConfiguration.Name;
        ExecutionId = jobConfiguration.ExecutionId;
        TestMode = jobConfiguration.TestMode;

        VerboseLogging = jobConfiguration.VerboseLogging;
        TraceLogging= jobConfiguration.TraceLogging;
        NotificationEmail = jobConfiguration.NotificationEmail;
        NotificationFailureOnly = jobConfiguration.NotificationFailureOnly;
        HoldForDelivery = jobConfiguration.HoldForDelivery;
        QATestMode = jobConfiguration.QATestMode;
        Created = jobConfiguration.Created;
        JobInfoMode = jobConfiguration.JobInfoMode;
        InvocationMethod = jobConfiguration.InvocationMethod;
        ScheduleId = jobConfiguration.ScheduleId;
        StateEnum = jobState.RunStateEnum;
        StartTime = jobState.StartTime;
        EndTime = jobState.EndTime;
        Elapsed = jobState.Elapsed;
        Success = success;
        Warnings = warnings;
        // Each exception becomes a detail string; errors and jobState.JobStepStatusList must not
        // be null, as both are enumerated here.
        ErrorDetails = errors.Select(x => x.MakeErrorDetails()).ToList();
        // Steps in Error count as completed alongside Success ones, while steps in any other state
        // only add to StepsTotal; so 2 succeeded, 1 failed and 2 waiting gives 3 of 5.
        StepsComplete = jobState.JobStepStatusList.Count(x => x.State == global::ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results.JobStepStatusState.Success || x.State == global::ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results.JobStepStatusState.Error);
        StepsTotal = jobState.JobStepStatusList.Count;
    }

    public string ProduceJobLogReport(List<SaveRuntimeJobResult> runtimeJobResults = null)
    {
        StringBuilder text = new StringBuilder();
        // The headline follows the same precedence as StatusFilter: failure first, then warnings.
        if (!this.Success)
            text.AppendLine($"The job '{this.Name}' failed.");
        else if (this.Warnings)
            text.AppendLine($"The job '{this.Name}' succeeded but with calculation warnings.");
        else
            text.AppendLine($"The job '{this.Name}' succeeded.");
        // A zero elapsed time prints no time line; the colons are escaped because custom TimeSpan
        // formats require literal characters to be escaped.
        if (this.Elapsed.TotalSeconds > 0.0)
            text.AppendLine($"Elapsed Time {this.Elapsed.ToString("hh\\:mm\\:ss")}");
        foreach (string errorDetail in this.ErrorDetails)
        {
            text.AppendLine("Error");
            text.AppendLine(errorDetail);
            text.AppendLine();
        }
        // When per-result entries are passed, each adds a line of its status and logging name,
        // followed by its exception texts, each separated by a blank line.
        if (runtimeJobResults != null)
        {
            foreach (SaveRuntimeJobResult runtimeJobResult in runtimeJobResults)
            {
                text.AppendLine($"{runtimeJobResult.Status:20} {runtimeJobResult.NameForLogging}");
                if (runtimeJobResult.Exceptions != null)
                {
                    foreach (string exception in runtimeJobResult.Exceptions)
                    {
                        text.AppendLine(exception);
                        text.AppendLine();
                    }
                }
            }
        }
        return text.ToString();
    }
}
