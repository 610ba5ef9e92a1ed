/*
 * Declares a runner host: cancel by execution id, check remote jobs, list execution ids.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner
{
    public interface IJobRigRunnerHost
    {
        void OnCancel(string executionId);

        Task CheckForRemoteJobs();

        List<string> GetRunnerExecutionIds();
    }
}
