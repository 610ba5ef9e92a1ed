/*
 * Hands out IExecutionRunner instances through CreateInstance.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IRemoteExecutionRunnerFactory
    {
        IExecutionRunner CreateInstance();
    }
}
