namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

/// <summary>
/// Scheduler-wide settings of a workspace. With Enabled off no schedule starts its jobs.
/// </summary>
public class SchedulerSettings
{
    public bool Enabled { get; set; } = true;
}
