using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

/// <summary>
/// A data-collection project's status; only Running projects take part in automation. The
/// Project* members are the names the project status trigger editor uses for the same statuses.
/// </summary>
public enum ProjectStatusTypeEnum
{
    Unknown,
    [Display(Name = "Enabled")] Enabled,
    [Display(Name = "Running")] Running,
    [Display(Name = "Paused")] Paused,
    [Display(Name = "Stopped")] Stopped,
    // The dashboard starts a project as Started and the contributor list shows Active ones: both
    // are the Running that the trigger routing reads.
    Started = Running,
    Active = Running,
    // The status a project status trigger waits for is the one SetProjectStatus raises.
    ProjectStarted = Running,
    ProjectPaused = Paused,
    ProjectStopped = Stopped
}
