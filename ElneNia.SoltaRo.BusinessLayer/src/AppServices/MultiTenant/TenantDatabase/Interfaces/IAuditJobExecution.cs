/*
 * Describes the audit record of one job execution, with caller details, status strings and
 * counters for jobs, successes and failures; created and modified timestamps come from
 * ITrackedObject.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IAuditJobExecution : ITrackedObject
{
    public long Id { get; set; }
    public string ExecutionId { get; set; }
    public string JobName { get; set; }
    public DateTimeOffset StartDate { get; set; }
    /// <summary>
    /// EndDate is nullable while StartDate is not, so a record needs a start time but may have no
    /// end time.
    /// </summary>
    public DateTimeOffset? EndDate { get; set; }
    public AuditJobExecutionCallerTypesEnum CallerTypeId { get; set; }
    public string CallerName { get; set; }
    public string CustomerId { get; set; }
    public string JobStatus { get; set; }
    public string ExecutionRunningState { get; set; }
    public string ExecutionStatus { get; set; }
    public int JobCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public string ErrorDetails { get; set; }
}
