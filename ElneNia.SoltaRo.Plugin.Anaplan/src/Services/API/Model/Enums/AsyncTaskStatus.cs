namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

/// <summary>
/// State of a module refresh: Complete when the module is no longer stale.
/// </summary>
public enum AsyncTaskStatus
{
    InProgress,
    Complete,
    Failed
}
