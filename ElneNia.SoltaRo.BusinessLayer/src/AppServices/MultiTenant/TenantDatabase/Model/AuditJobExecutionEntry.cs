/*
 * Copies one job-execution audit record into a display entry. LastModified is renamed LastUpdate.
 * Duration and RemainingCount are computed on every read from the copied fields and are not
 * stored.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class AuditJobExecutionEntry
    {
        public AuditJobExecutionEntry(AuditJobExecution auditJobExecution)
        {
            CustomerId = auditJobExecution.CustomerId;
            ExecutionId = auditJobExecution.ExecutionId;
            JobName = auditJobExecution.JobName;
            StartDate = auditJobExecution.StartDate;
            LastUpdate = auditJobExecution.LastModified;
            EndDate = auditJobExecution.EndDate;
            CallerType = auditJobExecution.CallerTypeId;
            CallerName = auditJobExecution.CallerName;
            ExecutionRunningState = auditJobExecution.ExecutionRunningState;
            ExecutionStatus = auditJobExecution.ExecutionStatus;
            JobStatus = auditJobExecution.JobStatus;
            JobCount = auditJobExecution.JobCount;
            SuccessCount = auditJobExecution.SuccessCount;
            FailureCount = auditJobExecution.FailureCount;
            ErrorDetails = auditJobExecution.ErrorDetails;
        }

        public string CustomerId { get; set; }
        public string ExecutionId { get; set; }
        public string JobName { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset? LastUpdate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        /// <summary>
        /// Uses the first set value among EndDate, LastUpdate and StartDate. Example: start 10:00,
        /// no end, last update 10:05 gives 5 minutes. If neither EndDate nor LastUpdate is set, the
        /// result is zero, never null.
        /// </summary>
        public TimeSpan? Duration => (EndDate ?? LastUpdate ?? StartDate) - StartDate;
        public AuditJobExecutionCallerTypesEnum CallerType { get; set; }
        public string CallerName { get; set; }
        public string ExecutionRunningState { get; set; }
        public string ExecutionStatus { get; set; }
        public string JobStatus { get; set; }
        public int JobCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        /// <summary>
        /// Example: JobCount 10, SuccessCount 6 and FailureCount 1 give 3. The result goes negative
        /// if the success and failure counts together exceed JobCount.
        /// </summary>
        public int RemainingCount => JobCount - (SuccessCount + FailureCount);
        public string ErrorDetails { get; set; }
    }
}
