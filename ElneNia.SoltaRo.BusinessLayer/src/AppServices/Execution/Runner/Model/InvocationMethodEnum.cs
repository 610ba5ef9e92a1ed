/*
 * Lists how a run was started, from REST API to a designer user; Normal shares the value 0 with
 * None.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    public enum InvocationMethodEnum
    {
        None,
       
        RestApi,
       
        Interactive,
       
        Schedule,

        Preview,
       
        QaMode,
        
        Slack,
        
        Contribution,

        Manual,

        BatchJobUI,

        UserFromDesigner,

        Normal = None
    }
}
