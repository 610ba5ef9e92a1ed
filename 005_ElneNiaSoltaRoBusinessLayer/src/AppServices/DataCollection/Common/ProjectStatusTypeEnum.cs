using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

/// <summary>
/// A data-collection project's status; only Running projects take part in automation. The
/// Project* members are the names the project status trigger editor uses.
/// </summary>
public enum ProjectStatusTypeEnum
{
    Unknown,
    [Display(Name = "Enabled")] Enabled,
    [Display(Name = "Running")] Running,
    [Display(Name = "Paused")] Paused,
    [Display(Name = "Stopped")] Stopped,
    [Display(Name = "Project Started")] ProjectStarted,
    [Display(Name = "Project Paused")] ProjectPaused,
    [Display(Name = "Project Stopped")] ProjectStopped,
    // The dashboard starts a project as Started and the contributor list shows Active ones: both
    // are the Running that the trigger routing reads.
    Started = Running,
    Active = Running
}
