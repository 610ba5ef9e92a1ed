/*
 * Each trigger is a distinct power of two from 1 to 64, so several combine with bitwise OR.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model.Types;

public enum NotificationGroupTriggerFlags
{
    None = 0,
    ProjectStarted = 1,
    ProjectPaused = 2,
    ProjectResumed = 4,
    ProjectCompleted = 8,
    ManualTrigger = 16,
    WebHook = 32,
    Schedule = 64
}
