/*
 * Lists who started a job execution, with Description text; None, User, Schedule and Api take
 * values 0 to 3, in the same order as AuditJobExecutionCallerTypeEnum.
 */
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public enum AuditJobExecutionCallerTypesEnum
    {
        [Description("Execution initiated by no specified source.")]
        None,

        [Description("Execution was initiated by a customer user.")]
        User,

        [Description("Execution was initiated by a scheduler service.")]
        Schedule,

        [Description("Execution was initiated by an API call.")]
        Api,

        // names the job execution audit uses for the same callers
        Manual = User,
        /// <summary>
        /// Equals Schedule, value 2, so both names store the same number.
        /// </summary>
        ScheduledJob = Schedule
    }
}
