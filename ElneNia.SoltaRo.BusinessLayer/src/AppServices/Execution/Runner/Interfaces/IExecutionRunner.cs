/*
 * Declares a runner that executes one execution in a workspace under a mode, and can be cancelled.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IExecutionRunner
    {
        Task Execute(string executionId, string workspaceId, Model.RemoteRunnerExecutionModeEnum executionMode, bool verboseLogging);

        void Cancel();
    }
}
