/*
 * Job info modes, with None as the default value 0.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    public enum JobInfoModeEnum
    {
        None,

        Distribution,

        History
    }
}
