/*
 * Chooses, on each request for a runner, whether jobs run in a separate process or in-process
 * through an OnPremJobRunnerHost, depending on the current repository settings.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

public class OnPremRemoteExecutionRunnerFactory : IRemoteExecutionRunnerFactory
{
    private readonly string _repoPathOrCustomerId;
    private readonly ISettingsRepositoryService _settingsRepositoryService;

    private readonly ILogger _logger;

    public OnPremRemoteExecutionRunnerFactory(IRepoPathService repoPathService,
        ISettingsRepositoryService settingsRepositoryService, ILogger<IRemoteExecutionRunnerFactory> logger = null)
    {
        // The repo path is read only once, here, so later changes to it never reach runners
        // created by this factory.
        _repoPathOrCustomerId = repoPathService.GetRepoPath();
        _settingsRepositoryService = settingsRepositoryService;
        _logger = LogUtils.GetLoggerOrDefault(logger);

        _logger.LogConstruction(this);
    }

    public IExecutionRunner CreateInstance()
    {
        // Settings are reread on every call, so toggling EnableOutOfProcessExecution takes effect
        // for the next runner without rebuilding the factory.
        if (_settingsRepositoryService.GetSettings().EnableOutOfProcessExecution)
        {
            return new RemoteExecutionRunner("OnPremJobRunner", _repoPathOrCustomerId, _logger);
        }

        return new LocalExecutionRunner(new OnPremJobRunnerHost(_logger.GetTypedLogger<OnPremJobRunnerHost>()),
            _repoPathOrCustomerId, _logger);
    }
}
