/*
 * Runs a runtime job or releases its reports asynchronously. Both operations share one signature:
 * job configuration, live state, execution database, root archive logger and a maximum thread
 * count.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner;

public interface IJobExecutor
{
    Task ExecuteRuntimeJob(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IJobExecutionDatabase jobDatabase, IArchiveLogger rootLogger, int maxThreads);
    Task ReleaseReports(JobInfoConfiguration jobConfiguration, LiveJobInfoState jobState, IJobExecutionDatabase jobDatabase, IArchiveLogger rootLogger, int maxThreads);
}
