/*
 * Declares a disposable queue: full job configurations go in, and dequeuing awaits a header that
 * may be null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner
{
    public interface IPendingJobQueue : IDisposable
    {
        void EnqueueJobInfo(JobInfoConfiguration jobConfiguration);

        Task<JobInfoConfigurationHeader?> DequeueJobInfo();
    }
}
