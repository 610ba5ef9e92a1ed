using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner
{
    /// <summary>
    /// The cloud web app's factory: its jobs go through the pending job queue to the job rigs, so
    /// it makes no runner of its own.
    /// </summary>
    public class NullExecutionRunnerFactory : IRemoteExecutionRunnerFactory
    {
        public IExecutionRunner CreateInstance()
        {
            throw new NotSupportedException("Jobs of the cloud web app run on the job rigs.");
        }
    }
}
