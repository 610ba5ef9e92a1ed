/*
 * Runs an execution through the job runner host, using the repository path or customer id fixed at
 * construction.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using System.Threading.Tasks;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class LocalExecutionRunner : IExecutionRunner
{
    private readonly IJobRunnerHost _jobRunnerHost;
    private readonly string _repoPathOrCustomerId;
    private readonly ILogger _logger;

    public LocalExecutionRunner(
        IJobRunnerHost jobRunnerHost,
        string repoPathOrCustomerId,
        ILogger logger)
    {
        _jobRunnerHost = jobRunnerHost;
        _repoPathOrCustomerId = repoPathOrCustomerId;
        _logger = logger;
    }

    public async Task Execute(
        string executionId,
        string workspaceId,
        RemoteRunnerExecutionModeEnum executionMode,
        bool verboseLogging)
    {
        // Only Distribution maps to "distribution"; every other mode is passed as "writeback". The
        // verboseLogging argument is not forwarded to the host.
        var executionModeName = executionMode == RemoteRunnerExecutionModeEnum.Distribution ? "distribution" : "writeback";
        await _jobRunnerHost.Run(
            repoPathOrCustomerId: _repoPathOrCustomerId,
            executionId: executionId,
            mode: executionModeName,
            workspaceId: workspaceId);
    }

    /// <summary>
    /// Cancel does nothing in this runner.
    /// </summary>
    public void Cancel()
    {
    }
}
