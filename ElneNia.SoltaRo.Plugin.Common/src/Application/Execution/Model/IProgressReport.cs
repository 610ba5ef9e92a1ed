/*
 * Progress counters for formula processing; only FormulasInput can be set through this interface.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model
{
    public interface IProgressReport
    {
        int FormulasInput { get; set; }
        int FormulasTotal { get; }
        int FormulasProcessed { get; }
        int Progress { get; }
    }

}
