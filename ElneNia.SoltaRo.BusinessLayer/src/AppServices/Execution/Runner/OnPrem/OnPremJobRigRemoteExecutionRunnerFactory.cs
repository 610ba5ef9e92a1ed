/*
 * Creates out-of-process runners for on-prem job rig executions. The repository path is read once
 * at construction, and each CreateInstance returns a new RemoteExecutionRunner in OnPremJobRunner
 * mode that shares this factory's logger and path.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

public class OnPremJobRigRemoteExecutionRunnerFactory : IRemoteExecutionRunnerFactory
{
    private readonly string _repoPathOrCustomerId;
    private readonly ILogger _logger;

    public OnPremJobRigRemoteExecutionRunnerFactory(IRepoPathService repoPathService, ILogger<IRemoteExecutionRunnerFactory>? logger = null)
    {
        // Captured once, so every runner created by this factory gets the same path.
        _repoPathOrCustomerId = repoPathService.GetRepoPath();
        _logger = logger.GetLoggerOrDefault<IRemoteExecutionRunnerFactory>();
        _logger.LogConstruction(this);
    }

    public IExecutionRunner CreateInstance()
    {
        return new RemoteExecutionRunner("OnPremJobRunner", _repoPathOrCustomerId, _logger);
    }
}
