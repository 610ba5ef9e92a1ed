/*
 * Tracks the lifecycle of one job step. It turns the current state and a progress report supplied
 * from outside into a percentage and a readable status line, and the JsonProperty attributes mark
 * these for serialization. Callers move the step forward with Begin, Generating, Merging,
 * Distributing and Complete, then call End to record the outcome. Between Begin and End, a timer
 * asks subscribers of OnRequestProgressReport for a fresh report every 1.2 seconds and recomputes
 * the status. End pulls one last report before the subscriptions are cleared.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static;
using System.Timers;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results
{
    public class JobStepStatus
    {
        /// <summary>
        /// Subscribers supply the current report on demand. With no subscriber the report becomes
        /// null, and the running status shows its counts as 0.
        /// </summary>
        public delegate IProgressReport RequestProgressReportEventHandler();
        public event RequestProgressReportEventHandler OnRequestProgressReport;

        /// <summary>
        /// The interval is in milliseconds. System.Timers.Timer raises Elapsed on a thread-pool
        /// thread, not on the caller's thread.
        /// </summary>
        private readonly System.Timers.Timer _progressUpdateTimer = new System.Timers.Timer(1200);
        private IProgressReport _progressReport;

        [JsonProperty]
        public string Id { get; private set; }

        [JsonProperty]
        public bool Success { get; private set; }

        [JsonProperty]
        public bool HasCalcWarnings { get; private set; }

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public int Progress { get; private set; }

        [JsonProperty]
        public List<string> Exceptions { get; private set; } = new List<string>();

        [JsonProperty]
        public bool IsInputCount { get; set; }

        [JsonProperty]
        public JobStepStatusState State { get; private set; }

        [JsonProperty]
        public DateTime? StartTime { get; private set; }

        [JsonProperty]
        public DateTime? EndTime { get; private set; }

        [JsonProperty]
        public string Status { get; private set; }

        [JsonProperty]
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Uses EndTime once it is set and otherwise measures up to now while running. Before
        /// Begin, the result is zero.
        /// </summary>
        public TimeSpan Elapsed =>
            EndTime.HasValue && StartTime.HasValue ? EndTime.Value - StartTime.Value :
            !EndTime.HasValue && StartTime.HasValue ? DateTime.Now - StartTime.Value :
            TimeSpan.Zero;

        public JobStepStatus(string id, string name)
        {
            Id = id;
            Name = name;
            State = JobStepStatusState.Pending;
            UpdateStatus();
            // The handler is attached here, but the timer only starts in Begin.
            _progressUpdateTimer.Elapsed += (sender, args) =>
            {
                _progressReport = OnRequestProgressReport?.Invoke();
                UpdateStatus();
            };
        }

        public void Begin()
        {
            State = JobStepStatusState.Loading;
            StartTime = DateTime.Now;
            IsRunning = true;
            _progressUpdateTimer.Start();
            UpdateStatus();
        }

        public void Generating()
        {
            State = JobStepStatusState.Generating;
            UpdateStatus();
        }

        public void Merging()
        {
            State = JobStepStatusState.Merging;
            UpdateStatus();
        }

        public void Distributing()
        {
            State = JobStepStatusState.Distributing;
            UpdateStatus();
        }

        public void Complete()
        {
            State = JobStepStatusState.Complete;
            UpdateStatus();
        }

        public void End(JobStepStatusState finalState, bool hasCalcWarnings, List<Exception> errors)
        {
            this.HasCalcWarnings = hasCalcWarnings;
            // Success means the list of exceptions was empty. Each exception is stored as the text
            // returned by Utility.MakeErrorDetails.
            this.Success = !errors.Any();
            this.Exceptions = errors.Select(x => Utility.MakeErrorDetails(x)).ToList();
            State = finalState;
            IsRunning = false;
            EndTime = DateTime.Now;
            _progressUpdateTimer.Stop();
            // The final report is fetched before ClearEventInvocations is called on the event, so
            // the end status still has its datapoint counts.
            _progressReport = OnRequestProgressReport?.Invoke();
            EventUtils.ClearEventInvocations(this, "OnRequestProgressReport");
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Both values are reset first, so states with no progress branch below, such as
            // EmailPending or Cancelled, show 0 progress.
            Progress = 0;
            Status = string.Empty;
            if (State == JobStepStatusState.Pending)
                Progress = 0;
            if (State == JobStepStatusState.Loading)
                Progress = 0;
            // Generating maps report progress from 0–100 onto 10–90 with integer math. For
            // example, a report of 55 gives 10 + 4400/100 = 54.
            if (State == JobStepStatusState.Generating)
                Progress = 10 + ((_progressReport?.Progress ?? 0) * 80 / 100);
            if (State == JobStepStatusState.Merging)
                Progress = 90;
            if (State == JobStepStatusState.Distributing)
                Progress = 95;
            if (State == JobStepStatusState.Complete)
                Progress = 100;

            if (State == JobStepStatusState.Pending)
                Status = "Pending";
            if ((State == JobStepStatusState.Loading || State == JobStepStatusState.Generating || State == JobStepStatusState.Merging || State == JobStepStatusState.Distributing))
                Status = $"Running {Progress}% - {_progressReport?.FormulasProcessed ?? 0} of {_progressReport?.FormulasTotal ?? 0} datapoints";

            if (State == JobStepStatusState.EmailPending)
                Status = $"Email Pending - {_progressReport?.FormulasTotal ?? 0} datapoints";
            if (State == JobStepStatusState.Cancelled)
                Status = $"Cancelled - {_progressReport?.FormulasTotal ?? 0} datapoints";
            if (State == JobStepStatusState.Complete)
            {
                // Failure outranks Warnings, which outranks Success. IsInputCount picks
                // FormulasInput instead of FormulasTotal as the count shown.
                var finalStatus = !Success ? "Failure" : HasCalcWarnings ? "Warnings" : "Success";
                Status = $"{finalStatus} - {(IsInputCount ? _progressReport?.FormulasInput : _progressReport?.FormulasTotal)} datapoints";
            }
        }
    }
}
