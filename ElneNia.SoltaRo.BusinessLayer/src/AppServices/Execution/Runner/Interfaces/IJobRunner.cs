/*
 * Declares a runner for a remote execution under an instance name with a thread cap.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IJobRunner
    {
        Task Run(string remoteExecutionId, string instanceName, int maxThreads);
    }
}
