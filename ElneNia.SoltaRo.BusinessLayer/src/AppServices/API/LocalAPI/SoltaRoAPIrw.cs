/*
 * Implements the local API endpoints for running, querying, cancelling and listing jobs, plus
 * ping, start and stop. Most endpoints accept either a JSON body or, when the body is empty, a
 * query string, and return an anonymous object for the caller to serialize. Run requests are
 * turned into job configurations by the job info factory and placed on the pending job queue. The
 * returned execution id is what status and cancel later take as jobId. Status looks first at jobs
 * the execution monitor reports, then at REST API history.
 */
#nullable enable
using ElneNia.Utils.Static.Security;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using System;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Web;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using System.Reflection.Emit;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;

public class SoltaRoAPIrw : ISoltaRoAPI {
    private readonly IWorkspaceLocator _workspaceLocator;

    private readonly IPendingJobQueue _pendingJobQueue;

    private readonly IJobExecutionMonitor _jobExecutionMonitor;

    private readonly ILogger _logger;

    private readonly IJobDatabaseServiceRw _jobDatabaseServiceRw;

    private readonly IJobInfoFactory _jobInfoFactory;

    private readonly IJobHistoryRepositoryService _jobHistoryRepositoryService;

    /// <summary>
    /// Starts true. Only RunStartCommand and RunStopCommand change it, and only RunPingCommand
    /// reads it, so stopping does not block run, status, cancel or list.
    /// </summary>
    private bool _serverIsRunning = true;

    public SoltaRoAPIrw(IWorkspaceLocator workspaceLocator, IPendingJobQueue pendingJobQueue, IJobExecutionMonitor jobExecutionMonitor, 
        IJobDatabaseServiceRw jobDatabaseServiceRw, IJobInfoFactory jobInfoFactory, 
        IJobHistoryRepositoryService jobHistoryRepositoryService, ILogger<ISoltaRoAPI>? logger= null) 
    {
        _workspaceLocator = workspaceLocator;
        _pendingJobQueue = pendingJobQueue;
        _jobExecutionMonitor = jobExecutionMonitor;
        _logger = logger.GetLoggerOrDefault();
        _jobDatabaseServiceRw = jobDatabaseServiceRw;
        _jobInfoFactory = jobInfoFactory;
        _jobHistoryRepositoryService = jobHistoryRepositoryService;
        _logger.LogConstruction(this);
    }

    #region Run Endpoints

    public object RunStatusCommand(string data, string querystring) {
        // A body such as {"jobId":"abc"} takes precedence; the query string (?jobId=abc) is read
        // only when the body is null or empty. An empty id from either source is rejected below.
        string jobId = string.IsNullOrEmpty(data) ? HttpUtility.ParseQueryString(querystring).Get("jobId") : ((dynamic?)JsonConvert.DeserializeObject(data))?.jobId;
        if (string.IsNullOrEmpty(jobId)) {
            throw new Exception("Missing Job Id");
        }

        // A null result means the id is neither reported by the monitor nor found in REST API
        // history. It is still answered as Status "Pending" with Progress 0 and a null Elapsed, so
        // an unknown id looks like a queued one.
        JobStatusDtoApiV1? jobStatusViewModel = GetJobStatusViewModelFromExecutionId(jobId);

        return new {
            JobId = jobId, 
            JobName = jobStatusViewModel?.Name, 
            Status = jobStatusViewModel?.Status ?? "Pending", 
            Elapsed = jobStatusViewModel?.Elapsed.ToString(@"hh\:mm\:ss"), 
            Progress = jobStatusViewModel?.Progress ?? 0,
            LogReport = jobStatusViewModel?.LogReport ?? ""
        };
    }

    private JobStatusDtoApiV1? GetJobStatusViewModelFromExecutionId(string executionId) {
        RunningJobViewModel? runningJobInfo = _jobExecutionMonitor.GetStatusForJobId(executionId);

        if (runningJobInfo != null) {
            return new JobStatusDtoApiV1(runningJobInfo);
        }

        // Only REST API invocations are searched, and the first entry with a matching execution id
        // in the order GetHistory returns is used.
        SaveJobInfoEntry? lastJobRun = _jobHistoryRepositoryService.GetHistory(InvocationMethodEnum.RestApi).FirstOrDefault(x => x.ExecutionId == executionId);

        if(lastJobRun != null) {
            return new JobStatusDtoApiV1(lastJobRun);
        }

        return null;
    }

    public object RunCancelCommand(string data, string querystring) {
        string jobId = string.IsNullOrEmpty(data) ? HttpUtility.ParseQueryString(querystring).Get("jobId") : ((dynamic?)JsonConvert.DeserializeObject(data))?.jobId;
        if (string.IsNullOrEmpty(jobId)) {
            throw new Exception("Missing Job Id");
        }

        // Only ids the execution monitor returns can be cancelled; any other id throws "Job has
        // not started". The cancel then uses the current workspace id and the monitor's own
        // ExecutionId.
        RunningJobViewModel? runningJobInfo = _jobExecutionMonitor.GetStatusForJobId(jobId);
        if (runningJobInfo == null) {
            throw new Exception("Job has not started");
        }

        _jobExecutionMonitor.Cancel(_workspaceLocator.GetWorkspaceId(), runningJobInfo.ExecutionId);

        return new {
            status = "Success"
        };
    }

    public object RunEggCommand() {
        return new {
            EasterEgg = "SoltaRo is brought to you by your trusted friends at ElneNia!\n - *Alex Rivera *\n - *Sam Porter *\n - *Jordan Lee *\n - *Casey Morgan *\n - *Taylor Brooks *\n - *Robin Hale *\n - *Drew Palmer *\nThank you for your support!",
            List = new List<string>() { "Alex Rivera", "Sam Porter", "Jordan Lee", "Casey Morgan", "Taylor Brooks", "Robin Hale", "Drew Palmer" }
        };
    }

    public object RunPingCommand(string data, string querystring) {
        // The exception is how a client sees that RunStopCommand was called; after
        // RunStartCommand, ping answers "Pong" again.
        if (!_serverIsRunning) {
            throw new System.Exception("Server is stopped");
        }
        return new {
            result = "Pong"
        };
    }

    /// <summary>
    /// Part of the new API that runs jobs. Parses an API job specification and queues the resulting job.
    /// </summary>
    /// <exception cref="Exception"></exception>
    private async Task<object?> RunApiRunCommand(string spec) {
        try {
            ApiJobSpecification? jobSpec = JsonConvert.DeserializeObject<ApiJobSpecification>(spec);

            if(jobSpec == null) {
                throw new Exception("Unable to parse job spec.");
            }

            // One invalid parameter rejects the whole spec before the factory builds any job.
            if (jobSpec.Parameters.Any(x => !x.IsValid())) {
                throw new Exception("Unable to parse job spec parameters.");
            }

            var jobConfiguration = await _jobInfoFactory.CreateApiJobInfo(jobSpec);

            // RunJobInfo only queues the job, so the result carries the execution id before the
            // job has run.
            return await Task.FromResult(RunJobInfo(jobConfiguration));
        } catch (Exception e) {
            // Any failure above, including the parse checks, is logged and rethrown under this
            // generic message, with the original exception kept as the inner exception.
            string errorMessage = "Error running API Job";
            _logger.LogError(e, errorMessage);

            throw new Exception(errorMessage, e);
        }
    }

    public async Task<object> RunRunCommand(string data, string querystring) {
        // An empty body goes to the legacy handler, which reads the job from the query string.
        // JObject.Parse throws on any other body that is not a JSON object.
        if (string.IsNullOrEmpty(data)) {
            return await RunLegacyApiRunCommand(data, querystring);
        }
        JToken json = JObject.Parse(data);

        if (json != null) {
            // A non-null JobName property in any casing, e.g. {"jobName":"Load"}, marks the legacy
            // request format. Any other JSON object is parsed as an ApiJobSpecification.
            if((json as JObject).GetValue("JobName", StringComparison.OrdinalIgnoreCase)?.Value<string>() != null) {
                // It's an old style API call
                return await RunLegacyApiRunCommand(data, querystring);
            } 
            else {
                return await RunApiRunCommand(data);
            }
        }

        throw new Exception("Unable to parse specification " + data);
    }

    private async Task<object> RunLegacyApiRunCommand(string data, string querystring) {
        ApiRunJobRequestV5 request;
        if (!string.IsNullOrEmpty(data)) {
            request = JsonConvert.DeserializeObject<ApiRunJobRequestV5>(data);
            if (request == null) {
                throw new Exception("Unable to convert '" + data + "' to a valid API request.");
            }
        } else {
            // A missing query key leaves that field null. With no jobName at all,
            // ConvertTIRunJobRequestFormat(null, null) yields ";" before the factory is asked.
            NameValueCollection queryDictionary = HttpUtility.ParseQueryString(querystring);
            request = new ApiRunJobRequestV5() {
                JobName = queryDictionary.Get("jobName"),
                NotificationList = queryDictionary.Get("notificationList"),
                Parameters = queryDictionary.Get("parameters")
            };
        }

        string jobName = request.JobName;
        try {
            // The name and parameters are rewritten into the TI process format below, with an
            // empty first argument and false as the last. A null job from the factory is reported
            // as a job that doesn't exist.
            var job = await _jobInfoFactory.CreateTIProcessJobInfo("", request.NotificationList, ConvertTIRunJobRequestFormat(request.JobName, request.Parameters), false);
            if (job == null) {
                throw new Exception("The job '" + jobName + "' doesn't exist.");
            }

            return RunJobInfo(job);
        } catch (Exception e) {
            // Every failure, including that not-found case, is rethrown with only its message
            // text, so the original exception is not attached.
            throw new Exception("Failed to run job '" + jobName + "'. " + e.Message);
        }
    }

    private object RunJobInfo(JobInfoConfiguration jobConfiguration) {
        List<string> ids = new List<string>();
        try {
            _logger?.LogDebug("Executing job " + jobConfiguration.Name + ".");
            // The id is recorded only after EnqueueJobInfo returns; an enqueue exception
            // propagates unchanged.
            _pendingJobQueue.EnqueueJobInfo(jobConfiguration);
            ids.Add(jobConfiguration.ExecutionId);
        } catch (Exception) {
            throw;
        }

        // ids always holds exactly one id here, so ExecutionId is a plain string. RequestResult
        // joins every runtime job's logging name, e.g. "Jobs Running: 'A, B'.".
        return new {
            RequestResult = "Jobs Running: '" + jobConfiguration.RuntimeJobs.Select(x => x.NameForLogging).ToDelimitedList(", ") + "'.",
            ExecutionId = ids.Count == 1 ? (object)ids[0] : ids
        };
    }

    /// <summary>
    /// Converts the job name and parameters to the TI process request format.
    /// </summary>
    private string ConvertTIRunJobRequestFormat(string jobName, string parameters) {
        // Worked example: jobName "Load" and parameters "a=1;b=2" split into ["a=1","b=2"], every
        // '=' becomes '|', and the joined string becomes "!a|1,b|2". The result is
        // "Load;Load!a|1,b|2". Null or empty parameters give "Load;Load".
        string negativeParameters = "";
        if (!string.IsNullOrEmpty(parameters)) {
            List<String> p = parameters.Split(';').ToList();
            for (int paramIndex = 0; paramIndex < p.Count; paramIndex++) {
                p[paramIndex] = p[paramIndex].Replace("=", "|");
            }
            negativeParameters = "!" + String.Join(',', p);
        }
        return jobName + ";" + jobName + negativeParameters;
    }

    public object RunListCommand(string data, string querystring) {
        bool  includePath = false;

        if (!string.IsNullOrEmpty(data)) {
            dynamic? request = JsonConvert.DeserializeObject(data);
            // TryParse leaves includePath false when the value is missing or not a boolean string.
            bool.TryParse((string?)request?.includePath, out includePath);
        }
		else {
			var queryDictionary = HttpUtility.ParseQueryString(querystring);
            bool.TryParse(queryDictionary.Get("includePath"), out includePath);
        }
        
		// With includePath, each job is shown as its path parts joined by '/', otherwise by its
		// name. Both lists are ordered with the default string comparer, and duplicates are kept.
		return new {
			Jobs = includePath
				? _jobDatabaseServiceRw.GetJobs().Select(x => string.Join('/', x.PathParts)).OrderBy(x => x)
				: _jobDatabaseServiceRw.GetJobs().Select(x => x.Name).OrderBy(x => x)
		};
    }

    #endregion

    #region Start / Stop Endpoints
    public object RunStartCommand(string data, string querystring) {
        _serverIsRunning = true;
        return new {
            status = "Started"
        };
    }

    /// <summary>
    /// Stopping does not throw and can be repeated; ping keeps failing until RunStartCommand resets
    /// the flag.
    /// </summary>
    public object RunStopCommand(string data, string querystring) {
        _serverIsRunning = false;
        return new {
            status = "Stopped"
        };
    }
    #endregion
}
