using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// One run: what it runs (runtime jobs, or history jobs to release), how it was started and
    /// its run options.
    /// </summary>
    public class JobInfoConfiguration : JobInfoConfigurationHeader
    {
        public JobInfoConfiguration()
        {
        }

        /// <summary>
        /// A new execution id is made unless one is given.
        /// </summary>
        public JobInfoConfiguration(string customerId, string workspaceId, string name, InvocationMethodEnum invocationMethod, string executionId = null)
        {
            CustomerId = customerId;
            WorkspaceId = workspaceId;
            Name = name;
            InvocationMethod = invocationMethod;
            ExecutionId = executionId ?? Utility.CreateId();
            Created = DateTime.Now;
        }

        public bool TestMode { get; set; }
        public bool QATestMode { get; set; }
        public bool QACreateBaseline { get; set; }
        public bool HoldForDelivery { get; set; }
        public string NotificationEmail { get; set; }
        public bool NotificationFailureOnly { get; set; }
        public string SourceJobId { get; set; }
        public string ScheduleId { get; set; }
        public JobInfoModeEnum JobInfoMode { get; set; }
        public List<RuntimeJobV5> RuntimeJobs { get; set; }
        public List<RuntimeJobHistory> HistoryJobs { get; set; }

        /// <summary>
        /// Names each runtime job after its burst entry; jobs that share an entry are counted
        /// 1, 2, ... so that their output names differ.
        /// </summary>
        public void SetUniqueName()
        {
            foreach (var entry in (RuntimeJobs ?? new List<RuntimeJobV5>()).GroupBy(x => x.BurstSetEntryIndex))
            {
                var jobs = entry.ToList();
                for (var i = 0; i < jobs.Count; i++)
                    jobs[i].SetUniqueName(jobs.Count > 1 ? i + 1 : 0);
            }
        }

        /// <summary>
        /// The step statuses of the jobs this run goes through.
        /// </summary>
        public List<JobStepStatus> GetStatusModels()
        {
            if (JobInfoMode == JobInfoModeEnum.History)
                return (HistoryJobs ?? new List<RuntimeJobHistory>()).Select(x => x.JobStepStatus).ToList();
            return (RuntimeJobs ?? new List<RuntimeJobV5>()).Select(x => x.JobStepStatus).ToList();
        }

        public JobInfoConfigurationHeader ToJobInfoConfigurationHeader()
        {
            return new JobInfoConfigurationHeader
            {
                CustomerId = CustomerId,
                WorkspaceId = WorkspaceId,
                ExecutionId = ExecutionId,
                Name = Name,
                InvocationMethod = InvocationMethod,
                Created = Created,
                VerboseLogging = VerboseLogging,
                TraceLogging = TraceLogging
            };
        }
    }
}
