using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger
{
    /// <summary>
    /// Represents the ScheduleTriggerContextInfo class that stores data about the context at script run time
    /// </summary>
    public class ScheduleTriggerContextInfo : BaseTriggerContextInfo
    {
        /// <summary>
        /// Creates a new instance of the ScheduleTriggerContextInfo class
        /// </summary>
        /// <param name="stateInfo">Script State Info object</param>
        /// <param name="projectId">Project Id identifying the project scope in which the script is being tested</param>
        public ScheduleTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId) : base(stateInfo, projectId)
        { }
    }
}
