namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;

/// <summary>
/// Indicates the type of schedule to use for a Project's Schedule Trigger
/// </summary>
public enum ScheduleTypeEnum
{
    /// <summary>
    /// Do nothing... 
    /// </summary>
    None,
    /// <summary>
    /// A cron expression trigger.
    /// </summary>
    Reoccurring,
    /// <summary>
    /// The date when should the Trigger emit a Single Schedule Occurence.
    /// </summary>
    SingleOccurrence,
    // The editors name the same two kinds differently.
    Recurring = Reoccurring,
    SingleRun = SingleOccurrence,
    TYPE_CRON = Reoccurring,
    TYPE_SINGLE = SingleOccurrence
}
