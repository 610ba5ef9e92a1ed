/*
 * Builds a read-only job status snapshot from either a live running-job view model or a saved job
 * info entry. Both constructors accept null. The live form takes its status from GetJobStatus, its
 * progress from the job, and leaves the log report empty. The saved form fixes progress at 100,
 * falls back to "Pending" when no status filter is present, and produces a log report.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    public class JobStatusDtoApiV1
    {
        public JobStatusDtoApiV1(RunningJobViewModel remoteJobInfoState)
        {
            JobId = remoteJobInfoState?.ExecutionId;
            Name = remoteJobInfoState?.Name;
            Elapsed = remoteJobInfoState?.Elapsed ?? TimeSpan.Zero;
            // For null input both flags are false, because the null-propagated state never equals
            // Complete or Running.
            IsComplete = remoteJobInfoState?.RunStateEnum == JobStatusStateEnum.Complete;
            IsRunning = remoteJobInfoState?.RunStateEnum == JobStatusStateEnum.Running;
            Progress = remoteJobInfoState?.Progress ?? 0;

            Status = GetJobStatus(remoteJobInfoState);
            LogReport = "";
        }
        
        /* For Pending/past job status */
        public JobStatusDtoApiV1(SaveJobInfoEntry jobInfo)
        {
            JobId = jobInfo?.ExecutionId;
            Name = jobInfo?.Name;
            Elapsed = jobInfo?.Elapsed ?? TimeSpan.Zero;
            IsComplete = jobInfo?.StateEnum == JobStatusStateEnum.Complete;
            IsRunning = jobInfo?.StateEnum == JobStatusStateEnum.Running;
            // Progress is 100 for every saved entry, whatever its state.
            Progress = 100;

            Status = jobInfo?.StatusFilter ?? "Pending";
            // The log report is built with a null argument and becomes empty when the entry is
            // null.
            LogReport = jobInfo?.ProduceJobLogReport(null) ?? "";
        }

        public string JobId { get; }

        public string Name { get; }

        public TimeSpan Elapsed { get; }

        public string Status { get; }

        public bool IsComplete { get; }

        public bool IsRunning { get; }

        public int Progress { get; }

        public string LogReport { get; }

        private string GetJobStatus(RunningJobViewModel remoteState)
        {
            if (remoteState != null)
            {
                // A complete job reports "Success", replacing its summary text, unless it was
                // cancelled, which keeps its "Cancelled" status.
                if (remoteState.RunStateEnum == JobStatusStateEnum.Complete)
                {
                    return remoteState.Status == "Cancelled" ? remoteState.Status : "Success";
                }
                else
                {
                    return remoteState.Status;
                }
            }
            else
            {
                // No live state means the job is reported as "Pending".
                return "Pending";
            }
        }
    }
}
