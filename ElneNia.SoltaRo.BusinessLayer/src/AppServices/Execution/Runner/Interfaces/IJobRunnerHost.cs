/*
 * Declares a host that runs an execution from a repository path or customer id, mode and
 * workspace.
 */
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IJobRunnerHost
    {
        Task Run(string repoPathOrCustomerId, string executionId, string mode, string workspaceId);
    }
}
