/*
 * Declares builders of JobInfoConfiguration for each way a run starts: a project contribution,
 * release reports from history jobs, runtime jobs with an invocation method, API calls, process
 * lines and scheduled items.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IJobInfoFactory
    {
        Task<JobInfoConfiguration> CreateContributionJobInfo(string projectId);

        JobInfoConfiguration CreateReleaseReportsJobInfo(string name, string executionId, List<RuntimeJobHistory> historyJobs);

        JobInfoConfiguration CreateJobInfo(string name, List<RuntimeJobV5> runtimeJobs, InvocationMethodEnum invocationMethod);

        /// <summary>
        /// Takes a job id, name or path and two list strings that default to empty; the result may
        /// be null, as with CreateApiJobInfo and CreateScheduleJobInfo.
        /// </summary>
        Task<JobInfoConfiguration?> CreateAPIJobInfo(string jobIdNameOrPath, string parameterOverrideList = "", string notificationList = "");

        Task<JobInfoConfiguration?> CreateApiJobInfo(ApiJobSpecification spec);

        /// <summary>
        /// Takes three line strings and a delivery hold flag that defaults to false; unlike the API
        /// builders, its result is not nullable.
        /// </summary>
        Task<JobInfoConfiguration> CreateTIProcessJobInfo(string serverListLine, string notificationListLine, string jobLine, bool holdForDelivery = false);

        Task<JobInfoConfiguration?> CreateScheduleJobInfo(ScheduledItem scheduledItem, List<string> itemList, List<JobParameterOverrideModel> parameterOverrides, string notification, bool failureOnly, bool holdForDelivery);
    }
}
