/*
 * Where a job process runs; Automatic is 0, so it is the default.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    public enum RunJobProcessModeEnum
    {
        Automatic,
        
        Local,

        Remote
    }
}
