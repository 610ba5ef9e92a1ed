/*
 * Builds the JobInfoConfiguration that describes a run, from several entry points: a
 * data-collection project, a REST call with a parameter string, a schedule, a TM1 process line, an
 * API specification, a release of history jobs, or runtime jobs already in memory. Most entry
 * points turn their input into a list of JobParameterOverrideModel and pass it to the private
 * CreateJobInfo. That method resolves each id, name or path against the database and expands every
 * matched job into runtime jobs. It then wraps them with the customer and workspace ids. The
 * contribution, REST and schedule paths record a failure in job history before rethrowing; the
 * REST and schedule paths also email the error details. A value shaped like credential:cube:subset
 * becomes a subset override only when the TM1 plugin confirms the subset exists, and otherwise
 * stays a plain value.
 */
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Notification;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner
{
    /// <summary>
    /// Holds no per-run state: every method builds a new configuration from its arguments and the
    /// injected services, so one instance can serve several callers.
    /// </summary>
    public class JobInfoFactory : IJobInfoFactory
    {
        private readonly IWorkspaceLocator _workspaceLocator;
        private readonly ICustomerInfoProvider _customerInfoProvider;
        private readonly ISettingsRepositoryService _settingsService;
        private readonly IRuntimeJobCreatorFactory _runtimeJobCreatorFactory;
        private readonly IJobDatabaseServiceRw _jobDatabaseServiceRw;
        private readonly IDataCollectionDatabaseServiceRw _dataCollectionDatabaseServiceRw;
        private readonly IDistributorRepositoryService _distributorService;
        private readonly IJobHistoryDatabaseRepositoryService _jobHistoryDatabaseRepositoryService;
        /// <summary>
        /// Supplies a disposable plugin host. Each method that needs the TM1 plugin gets its own
        /// host and disposes it when that method returns.
        /// </summary>
        private readonly IPluginServiceProviderHostFactoryRw _pluginServiceProviderHostFactory;
        private readonly ILogger _logger;

        public JobInfoFactory(
            IWorkspaceLocator workspaceLocator,
            ICustomerInfoProvider customerInfoProvider,
            ISettingsRepositoryService settingsService,
            IRuntimeJobCreatorFactory runtimeJobCreatorFactory,
            IJobDatabaseServiceRw jobDatabaseServiceRw,
            IDataCollectionDatabaseServiceRw dataCollectionDatabaseServiceRw,
            IDistributorRepositoryService distributorService,
            IJobHistoryDatabaseRepositoryService jobHistoryDatabaseRepositoryService,
            IPluginServiceProviderHostFactoryRw pluginServiceProviderHostFactory,
            ILogger<IJobInfoFactory>? logger = null)
        {
            _workspaceLocator = workspaceLocator;
            _customerInfoProvider = customerInfoProvider;
            _settingsService = settingsService;
            _runtimeJobCreatorFactory = runtimeJobCreatorFactory;
            _jobDatabaseServiceRw = jobDatabaseServiceRw;
            _dataCollectionDatabaseServiceRw = dataCollectionDatabaseServiceRw;
            _distributorService = distributorService;
            _jobHistoryDatabaseRepositoryService = jobHistoryDatabaseRepositoryService;
            _pluginServiceProviderHostFactory = pluginServiceProviderHostFactory;
            _logger = logger.GetLoggerOrDefault();
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Builds a run for one data-collection project, with no overrides, an empty notification
        /// list, failure-only off and hold-for-delivery off.
        /// </summary>
        public async Task<JobInfoConfiguration> CreateContributionJobInfo(string projectId)
        {
            _logger.LogCall(this, new() { ["projectId"] = projectId });
            try
            {
                // The Contribution value makes CreateJobInfo look the id up among data-collection
                // projects and run each project's DistributionJob.
                return await CreateJobInfo(
                    new List<string> { projectId },
                    new List<JobParameterOverrideModel>(),
                    string.Empty,
                    false,
                    false,
                    InvocationMethodEnum.Contribution);
            }
            catch (Exception e)
            {
                // The project id is stored as the job name with an empty id; the bare throw then
                // rethrows the original exception with its stack trace, and no email is sent
                // because this path has no notification list.
                await _jobHistoryDatabaseRepositoryService.RecordJobFailure(projectId, $"Contribution Call for projectId '{projectId}' failed.", string.Empty, InvocationMethodEnum.RestApi, e);
                throw;
            }
        }

        /// <summary>
        /// parameterOverrideList holds name=value pairs separated by ';' or line breaks, parsed by
        /// ParseParameterString; notificationList is passed on as the run's notification email.
        /// </summary>
        public async Task<JobInfoConfiguration> CreateAPIJobInfo(string jobId, string parameterOverrideList, string notificationList = "")
        {
            _logger.LogCall(this, new() { ["jobId"] = jobId, ["parameterOverrideList"] = parameterOverrideList, ["notificationList"] = notificationList });
            try
            {
                var parameterOverride = ParseParameterString(parameterOverrideList);
                var jobInfoConfiguration = await CreateJobInfo(
                    new List<string> { jobId },
                    parameterOverride,
                    notificationList,
                    _settingsService.GetSettings().NotificationFailuresOnly,
                    false,
                    InvocationMethodEnum.RestApi);
                return jobInfoConfiguration;
            }
            catch (Exception e)
            {
                // The failure is recorded first, then an email with the error details is sent to
                // the same notification list, and finally the original exception is rethrown.
                await _jobHistoryDatabaseRepositoryService.RecordJobFailure(jobId, $"API Call for jobid '{jobId}' failed.", string.Empty, InvocationMethodEnum.RestApi, e);
                var notificationServiceV5 = new NotificationServiceV5(_distributorService, _logger.GetTypedLogger<INotificationService>());
                var notificationSubject = $"SoltaRo API Job '{jobId}' Failed";
                notificationServiceV5?.Send(notificationList, e.MakeErrorDetails(), notificationSubject);
                throw;
            }
        }

        /// <summary>
        /// The caller supplies the job list, overrides and notification options directly;
        /// scheduledItem is used only for the failure record and the email subject.
        /// </summary>
        public async Task<JobInfoConfiguration> CreateScheduleJobInfo(ScheduledItem scheduledItem, List<string> itemList, List<JobParameterOverrideModel> parameterOverrides, string notification, bool failureOnly, bool holdForDelivery)
        {
            _logger.LogCall(this, new() { ["itemList"] = itemList.ToDelimitedList(), ["parameterOverrideList"] = parameterOverrides.Select(x => $"{x.Name}={x.Value}").ToDelimitedList(), ["notificationList"] = notification });
            try
            {
                return await CreateJobInfo(itemList, parameterOverrides, notification, failureOnly, holdForDelivery, InvocationMethodEnum.Schedule);
            }
            catch (Exception e)
            {
                // The schedule's Name is stored as the job name and its Id as the id argument, and
                // the message joins every entry of itemList.
                await _jobHistoryDatabaseRepositoryService.RecordJobFailure(scheduledItem.Name, $"Scheduled '{scheduledItem.Name}' for jobid '{itemList.ToDelimitedList()}' failed.", scheduledItem.Id, InvocationMethodEnum.Schedule, e);
                var notificationServiceV5 = new NotificationServiceV5(_distributorService, _logger.GetTypedLogger<INotificationService>());
                var notificationSubject = $"SoltaRo Schedule '{scheduledItem.Name}' Failed";
                notificationServiceV5?.Send(notification, e.MakeErrorDetails(), notificationSubject);
                throw;
            }
        }

        /// <summary>
        /// Builds a run in History mode that re-handles the given history jobs under the caller's
        /// executionId; no runtime jobs are set and notification is off.
        /// </summary>
        public JobInfoConfiguration CreateReleaseReportsJobInfo(string name, string executionId, List<RuntimeJobHistory> historyJobs)
        {
            _logger.LogCall(this, new() { ["name"] = name, ["executionId"] = executionId });
            return new JobInfoConfiguration(_customerInfoProvider.CustomerId, _workspaceLocator.GetWorkspaceId(), name, InvocationMethodEnum.None, executionId)
            {
                TestMode = false,
                VerboseLogging = false,
                TraceLogging = false,
                HoldForDelivery = false,
                NotificationEmail = null,

                HistoryJobs = historyJobs,
                JobInfoMode = JobInfoModeEnum.History
            };
        }

        /// <summary>
        /// Wraps runtime jobs the caller has already built, so no database lookup takes place; the
        /// run is in Distribution mode with notification and hold-for-delivery off.
        /// </summary>
        public JobInfoConfiguration CreateJobInfo(string name, List<RuntimeJobV5> runtimeJobs, InvocationMethodEnum invocationMethod)
        {
            _logger.LogCall(this, new() { ["name"] = name });
            return new JobInfoConfiguration(_customerInfoProvider.CustomerId, _workspaceLocator.GetWorkspaceId(), name, invocationMethod)
            {
                // Job/report generation level options
                TestMode = false,
                VerboseLogging = false,
                TraceLogging = false,

                // Notification options
                HoldForDelivery = false,
                NotificationEmail = null,

                // Memory resident runtime jobs for ad-hoc runs
                HistoryJobs = null,
                RuntimeJobs = runtimeJobs,

                // Run mode
                JobInfoMode = JobInfoModeEnum.Distribution
            };
        }

        /// <summary>
        /// Resolves every entry in turn and gathers the runtime jobs of all matches into one list.
        /// One entry can match several jobs: for ["A", "Folder/B"], where the second matches B1 and
        /// B2, the run is named from A, B1 and B2. Any blank or unmatched entry throws before a
        /// configuration is returned, so no partial result comes back.
        /// </summary>
        private async Task<JobInfoConfiguration> CreateJobInfo(List<string> jobIdNameOrPaths, List<JobParameterOverrideModel> parameterOverrideList, string notificationList, bool failureOnly, bool holdForDelivery, InvocationMethodEnum invocationMethod)
        {
            var runtimeJobs = new List<RuntimeJobV5>();
            var jobNames = new List<string>();
            foreach (var jobIdNameOrPath in jobIdNameOrPaths)
            {
                // Trim runs before the check, so an entry such as "  " is rejected as missing too.
                if (string.IsNullOrEmpty(jobIdNameOrPath.Trim())) throw new Exception("Missing Job entry from trigger");

                List<JobModelRw> jobModelRws = new List<JobModelRw>();
                if (invocationMethod == InvocationMethodEnum.Contribution)
                {
                    // For contributions, only DataCollectionProjectModelRw results are kept, and
                    // each one is replaced by its DistributionJob; results of other types are
                    // dropped.
                    jobModelRws = _dataCollectionDatabaseServiceRw.GetJobsByIdNameOrPath(jobIdNameOrPath).OfType<DataCollectionProjectModelRw>().Select(x => x.DistributionJob).ToList();
                }
                else
                {
                    // OfType keeps only JobModelRw results, so other types returned by the lookup
                    // are skipped.
                    jobModelRws = _jobDatabaseServiceRw.GetJobsByIdNameOrPath(jobIdNameOrPath).OfType<JobModelRw>().ToList();
                }

                // An entry that matches nothing aborts the whole call, even if earlier entries
                // were found.
                if (!jobModelRws.Any())
                {
                    throw new Exception($"Unable to find job '{jobIdNameOrPath}' in database.");
                }

                foreach (var jobModel in jobModelRws)
                {
                    jobNames.Add(jobModel.Name);
                    // A new runtime job creator is made for each job model, and the same override
                    // list is passed to every job.
                    var jobRuntimeJobs = await _runtimeJobCreatorFactory.CreateInstance().CreateRuntimeJobs(jobModel, parameterOverrideList, false, false);
                    runtimeJobs.AddRange(jobRuntimeJobs);
                }
            }

            // The run is named after the matched jobs' names, not the strings the caller passed
            // in.
            return new JobInfoConfiguration(_customerInfoProvider.CustomerId, _workspaceLocator.GetWorkspaceId(), jobNames.ToDelimitedList(), invocationMethod)
            {
                // Job/report generation level options
                TestMode = false,
                VerboseLogging = false,
                TraceLogging = false,

                // Notification options
                HoldForDelivery = holdForDelivery,
                NotificationEmail = notificationList,
                NotificationFailureOnly = failureOnly,

                // Memory resident runtime jobs for ad-hoc runs
                HistoryJobs = null,
                RuntimeJobs = runtimeJobs,

                // Run mode
                JobInfoMode = JobInfoModeEnum.Distribution
            };
        }

        /// <summary>
        /// Splits a flat override string into models. For "Region=North;Period=PA:Sales:Q1", Region
        /// becomes a list holding "North". Period becomes a subset model if the TM1 plugin finds
        /// subset Q1 in cube Sales, and otherwise a list holding "PA:Sales:Q1". Names and values
        /// are not trimmed.
        /// </summary>
        private List<JobParameterOverrideModel> ParseParameterString(string? paramString)
        {
            var parameterList = new List<JobParameterOverrideModel>();
            // A null or empty string gives an empty list, so the run goes ahead with no overrides.
            if (string.IsNullOrEmpty(paramString)) return parameterList;

            // Line breaks of the current platform's newline form are treated like ';', so pairs
            // may also be given one per line.
            var paramStrings = paramString.Replace(Environment.NewLine, ";").Split(';');

            foreach (var param in paramStrings)
            {
                var equalSplit = param.Split('=');
                // Only pairs with exactly one '=' are kept: "A=B=C" splits into three parts, and
                // an empty piece from a trailing ';' has one part, so both are skipped without an
                // error.
                if (equalSplit.Length == 2)
                {
                    // The subset form is tried first; it calls the TM1 plugin only when the value
                    // contains exactly two ':' separators.
                    JobParameterOverrideModel? subsetParamModel = GetSubsetParamOverrideModel(equalSplit[0], equalSplit[1], ":");
                    if (subsetParamModel != null)
                    {
                        parameterList.Add(subsetParamModel);
                    }
                    else
                    {
                        parameterList.Add(new JobParameterOverrideModel { Name = equalSplit[0], Value = new ListValueModel(new List<string> { equalSplit[1] }) });
                    }
                }
            }

            return parameterList;
        }

        /// <summary>
        /// Turns the API specification's parameters into overrides, keeping only names declared by
        /// a job found for spec.Name. Each kept value is resolved through the plugin host, and a
        /// value that resolves to null is dropped. The resulting overrides then go to
        /// CreateJobInfo.
        /// </summary>
        public async Task<JobInfoConfiguration> CreateApiJobInfo(ApiJobSpecification spec)
        {
            var overrides = new List<JobParameterOverrideModel>();

            // The lookup here is used only to learn which parameter names the job declares;
            // CreateJobInfo looks the job up again to build the runtime jobs.
            var jobModels = _jobDatabaseServiceRw.GetJobsByIdNameOrPath(spec.Name).Cast<JobModelRw>();
            if (jobModels is null)
            {
                throw new Exception($"Unable to find job '{spec.Name}' in database.");
            }

            // The host stays open until the method returns, which includes the awaited
            // CreateJobInfo call.
            using var pluginServiceProviderHost = _pluginServiceProviderHostFactory.GetPluginServiceProviderHost();
            foreach (var apiParameter in spec.Parameters)
            {
                // Matching against the job's parameters ignores case, while the check for an
                // existing override compares names exactly, so the first spec parameter of a given
                // exact name is the one used.
                if (jobModels.Any(x => x.GetJobParameters().Any(a => a.Name.ToLower() == apiParameter.Name.ToLower())) && overrides.All(x => x.Name != apiParameter.Name))
                {
                    var value = await pluginServiceProviderHost.ResolveApiParameter(apiParameter);
                    if (value != null)
                    {
                        overrides.Add(new JobParameterOverrideModel { Name = apiParameter.Name, Value = value });
                    }
                }
            }

            // A name made only of spaces is rejected here, before the trimmed name is looked up.
            if (string.IsNullOrEmpty((spec.Name.Trim()))) throw new Exception("Missing Job entry from trigger");
            return await CreateJobInfo(new List<string> { spec.Name.Trim() }, overrides, spec.Notification, _settingsService.GetSettings().NotificationFailuresOnly, spec.HoldForDelivery, InvocationMethodEnum.RestApi);
        }

        /// <summary>
        /// jobLine takes the form "JobId;cube!p1|v1,p2|v2;cube2!p3|v3". The text before the first
        /// ';' is the job, and each later segment lists parameters after '!'. For
        /// "Sales;Cube!Month|Jan**Feb,Region|North", Month becomes the list ["Jan", "Feb"] and
        /// Region the list ["North"]. Unlike ParseParameterString, names and values are trimmed
        /// here.
        /// </summary>
        public async Task<JobInfoConfiguration> CreateTIProcessJobInfo(string serverListLine, string notificationListLine, string jobLine, bool holdForDelivery = false)
        {
            _logger.LogCall(this, new() { ["serverListLine"] = serverListLine, ["notificationListLine"] = notificationListLine, ["jobLine"] = jobLine, ["holdForDelivery"] = holdForDelivery.ToString() });

            var jobAndParamArray = jobLine.Split(';');
            var jobId = jobAndParamArray[0];
            var parametersList = jobAndParamArray.Skip(1).ToArray();
            var parameters = new List<JobParameterOverrideModel>();
            foreach (var param in parametersList)
            {
                var singleParamDataSplit = param.Split('!');//TM1 cubeview, GIS table
                // A segment without exactly one '!' is skipped; the text before the '!' plays no
                // part in the overrides.
                if (singleParamDataSplit.Length == 2)
                {
                    var cube = singleParamDataSplit[0];
                    var singleParamDataList = singleParamDataSplit[1].Split(',');//each parameter for the cube
                    foreach (var parameter in singleParamDataList)
                    {
                        var cubeParamSplit = parameter.Split('|');
                        // A parameter without exactly one '|' is skipped without an error.
                        if (cubeParamSplit.Length == 2)
                        {
                            var paramName = cubeParamSplit[0].Trim();
                            // The first occurrence of a name wins across all segments; later
                            // values for the same exact name are ignored.
                            if (parameters.All(x => x.Name != paramName))
                            {
                                var paramValue = cubeParamSplit[1].Trim();
                                JobParameterOverrideModel? subsetParamModel = GetSubsetParamOverrideModel(paramName, paramValue, ":");
                                if (subsetParamModel != null)
                                {
                                    parameters.Add(subsetParamModel);
                                }
                                else if (paramValue.Contains("**"))
                                {
                                    JobParameterOverrideModel? textListParamModel = GetTextListParamOverrideModel(paramName, paramValue);
                                    if (textListParamModel != null)
                                    {
                                        parameters.Add(textListParamModel);
                                    }
                                }
                                else
                                {
                                    parameters.Add(new JobParameterOverrideModel { Name = paramName, Value = new ListValueModel(new List<string> { paramValue }) });
                                }
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(jobId.Trim())) throw new Exception("Missing Job entry from trigger");
            // Whatever the trigger, the run is recorded as RestApi, and failure-only comes from
            // the global settings.
            return await CreateJobInfo(new List<string> { jobId.Trim() }, parameters, notificationListLine, _settingsService.GetSettings().NotificationFailuresOnly, holdForDelivery, InvocationMethodEnum.RestApi);
        }

        //parameter format is credential:cube:subset
        private JobParameterOverrideModel? GetSubsetParamOverrideModel(string paramName, string paramValue, string delimiter)
        {
            // Returns null when the value has no delimiter, does not split into exactly three
            // parts, names a subset the cube does not have, or when any step throws. A null return
            // makes callers fall back to plain-value handling. For "PA:Sales:Q1", the credential
            // is PA, the cube Sales and the subset Q1.
            try
            {
                if (!paramValue.Contains(delimiter))
                {
                    return null;
                }

                var valueSplit = paramValue.Split(delimiter);
                if (valueSplit.Length != 3)
                {
                    return null;
                }

                var credential = valueSplit[0];
                var cube = valueSplit[1];
                var subset = valueSplit[2];

                // A new plugin host is opened for every candidate value and disposed when this
                // method returns.
                using var pluginServiceProviderHost = _pluginServiceProviderHostFactory.GetPluginServiceProviderHost();
                // Both sides are lower-cased, so the subset matches regardless of case, while the
                // model keeps the caller's spelling.
                if (!pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetPASubsetService(credential).GetSubsets(cube).Select(x => x.ToLower()).Any(x => x == subset.ToLower()))
                {
                    return null;
                }
                return new JobParameterOverrideModel
                {
                    Name = paramName,
                    Value = new SubsetValueModel(credential, cube, subset)
                };
            }
            catch
            {
                // Every exception becomes null, so a plugin or credential error downgrades the
                // value to a plain or text-list override instead of failing the run.
                return null;
            }
        }

        /// <summary>
        /// Splits on "**" and keeps every piece, empty ones included: "A**" gives ["A", ""]. Pieces
        /// are not trimmed. A null return makes CreateTIProcessJobInfo add nothing for that
        /// parameter.
        /// </summary>
        private JobParameterOverrideModel? GetTextListParamOverrideModel(string paramName, string paramValue)
        {
            try
            {
                if (!paramValue.Contains("**"))
                {
                    return null;
                }

                var valueSplit = paramValue.Split("**");
                if (valueSplit.Length == 0)
                {
                    return null;
                }

                return new JobParameterOverrideModel
                {
                    Name = paramName,
                    Value = new ListValueModel(valueSplit.ToList())
                };
            }
            catch
            {
                return null;
            }
        }
    }
}
