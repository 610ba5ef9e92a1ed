/*
 * Tracks a running job's live state for status display. SetRunning stores the step list, records
 * the start time and starts a timer that recomputes elapsed time, overall progress and status
 * text. SetComplete stops the timer, records the end time and writes the final status. Cancel
 * moves the job to Cancelling and then signals the cancellation token, so a later SetComplete
 * reports "Cancelled".
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using System.Timers;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    public class LiveJobInfoState : IDisposable
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// The timer fires every 1200 ms, so between explicit calls the status is at most about 1.2
        /// seconds old.
        /// </summary>
        private readonly System.Timers.Timer _progressUpdateTimer = new(1200);

        public LiveJobInfoState(string executionId, string name, string instanceName)
        {
            ExecutionId = executionId;
            Name = name;
            InstanceName = instanceName;
        }

        public string Name { get; set; }

        public string ExecutionId { get; set; }

        public JobStatusStateEnum RunStateEnum { get; private set; }

        public DateTime? StartTime { get; private set; }

        public DateTime? EndTime { get; private set; }

        public TimeSpan Elapsed { get; private set; } = TimeSpan.Zero;

        public string Status { get; private set; }

        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        public int Progress { get; private set; }

        public List<JobStepStatus> JobStepStatusList { get; set; } = new();
        
        public int StepsComplete { get; private set; }

        public int StepsTotal { get; private set; }

        public string InstanceName { get; set; }

        public void SetRunning(List<JobStepStatus> stepStatuses)
        {
            // The handler is attached on every call to SetRunning.
            _progressUpdateTimer.Elapsed += delegate
            {
                UpdateStatus();
            };
            _progressUpdateTimer.Start();

            JobStepStatusList = stepStatuses;
            StartTime = DateTime.Now;
            RunStateEnum = JobStatusStateEnum.Running;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Elapsed is end minus start once completed, now minus start while running, and zero
            // if the job never started.
            Elapsed = TimeSpan.Zero;

            if (EndTime.HasValue && StartTime.HasValue)
            {
                Elapsed = EndTime.Value - StartTime.Value;
            }

            if (!EndTime.HasValue && StartTime.HasValue)
            {
                Elapsed = DateTime.Now - StartTime.Value;
            }

            // An empty step list gives 0 progress, which keeps the sum from being divided by zero.
            if (!JobStepStatusList.Any())
            {
                Progress = 0;
            }
            else
            {
                // Progress is the average of the step percentages. Steps at 100, 50 and 0 give 150
                // of 300, which is 50%. The result is clamped to 0–100.
                double totalProgressSum = JobStepStatusList.Sum(x => x.Progress);
                double totalPossible = JobStepStatusList.Count * 100;
                var percentProgress = (int)((totalProgressSum / totalPossible) * 100);

                Progress = Math.Max(0, Math.Min(100, percentProgress));
            }

            if (RunStateEnum == JobStatusStateEnum.Running)
            {
                StepsTotal = JobStepStatusList.Count;
                // Steps that completed with errors still count as completed.
                StepsComplete = JobStepStatusList.Count(x => x.State == JobStepStatusState.Complete || x.State == JobStepStatusState.CompleteWithErrors);

                Status = $"Running {Progress}% - {StepsComplete} of {StepsTotal} tasks completed";
            }
            else if (RunStateEnum == JobStatusStateEnum.Cancelling)
            {
                Status = $"Cancelling";
            }
            else if (RunStateEnum == JobStatusStateEnum.Complete)
            {
                // The token is cancelled only by Cancel, so this tells a cancelled run apart from
                // a normal finish.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    Status = "Cancelled";
                }
                else
                {
                    var total = JobStepStatusList.Count;
                    var completed = JobStepStatusList.Count(x => x.State == JobStepStatusState.Complete || x.State == JobStepStatusState.CompleteWithErrors);

                    Status = $"Finished - {completed} of {total} tasks completed";
                }
            }
        }

        public void SetComplete()
        {
            _progressUpdateTimer.Stop();

            EndTime = DateTime.Now;
            RunStateEnum = JobStatusStateEnum.Complete;
            UpdateStatus();
        }

        public void Cancel()
        {
            RunStateEnum = JobStatusStateEnum.Cancelling;
            // The status becomes "Cancelling" before the token fires, so observers see that state
            // first.
            UpdateStatus();
            _cancellationTokenSource.Cancel();
        }

        public void Dispose()
        {
            _progressUpdateTimer?.SafeDispose();
        }
    }
}
