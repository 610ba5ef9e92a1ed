/*
 * Shows stored job run history filtered by run outcome, along with the distribution details of one
 * selected run. On start all outcome filters are on, the list is loaded from the execution
 * database and its first entry is selected. Each Show toggle reloads the whole list and drops the
 * outcomes that are switched off. Selecting a run disposes the previous details before loading new
 * ones.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor;

public partial class ActivityHistoryDetailView : ComponentBase, IDisposable
{
    [Parameter] public SaveJobInfoEntry PreviewJobInfo { get; set; }
    [Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }
    public RuntimeJobHistory SelectedRuntimeJobHistory { get; set; }
    public List<DistributionDetails> DistributionDetailsList { get; set; }
    public bool IsLoadingPreview { get; set; }
    public IEnumerable<RuntimeJobHistory> RuntimeJobHistoryTreeData { get; set; }

    public StatusFilterEnum Filters { get; set; }

    protected override async Task OnInitializedAsync()
    {
        Filters = StatusFilterEnum.All;
        RuntimeJobHistoryTreeData = UpdatePreviewItems();
        // FirstOrDefault gives null when the history is empty or fully filtered out, which leaves
        // the selection empty.
        SetSelectedJobHistory(RuntimeJobHistoryTreeData.FirstOrDefault());
        await base.OnInitializedAsync();
    }

    private void SetSelectedJobHistory(RuntimeJobHistory previewJob)
    {
        // The old details are disposed even when previewJob is null, but they stay assigned to the
        // list in that case.
        DistributionDetailsList?.ForEach(x => x.SafeDispose());
        SelectedRuntimeJobHistory = previewJob;
        if (SelectedRuntimeJobHistory == null)
        {
            return;
        }

        DistributionDetailsList = JobExecutionDatabase.GetRuntimeJobDistributionDetails(previewJob.EntryBasePath);
    }
    
    private IEnumerable<RuntimeJobHistory> UpdatePreviewItems()
    {
        // RemoveAll changes the returned list in place, so each filter change fetches a fresh list
        // from the database.
        var histories = JobExecutionDatabase.GetRuntimeJobHistory();
        // The three outcomes do not overlap: a warning is a success with calc warnings, a plain
        // success has none, and a failure is any run that did not succeed.
        if (!ShowWarning)
        {
            histories.RemoveAll(x => x.JobResult.Success && x.JobResult.HasCalcWarnings);
        }

        if (!ShowSuccess)
        {
            histories.RemoveAll(x => x.JobResult.Success && !x.JobResult.HasCalcWarnings);
        }

        if (!ShowErrors)
        {
            histories.RemoveAll(x => !x.JobResult.Success);
        }

        return histories;
    }

    /// <summary>
    /// The bits are 1, 2 and 4, so All is 7.
    /// </summary>
    [Flags]
    public enum StatusFilterEnum
    {
        Success = 1 << 0,
        Warning = 1 << 1,
        Failed = 1 << 2,
        All = Success | Warning | Failed,
    }

    public bool ShowSuccess
    {
        get => Filters.HasFlag(StatusFilterEnum.Success);
        set
        {
            // For example, clearing Success from All gives 7 & ~1 = 6, which is Warning|Failed.
            // The list is rebuilt, but the selected run stays the same.
            Filters = value ? Filters | StatusFilterEnum.Success : Filters & ~StatusFilterEnum.Success;
            RuntimeJobHistoryTreeData = UpdatePreviewItems();
        }
    }

    public bool ShowWarning
    {
        get => Filters.HasFlag(StatusFilterEnum.Warning);
        set
        {
            Filters = value ? Filters | StatusFilterEnum.Warning : Filters & ~StatusFilterEnum.Warning;
            RuntimeJobHistoryTreeData = UpdatePreviewItems();
        }
    }

    public bool ShowErrors
    {
        get => Filters.HasFlag(StatusFilterEnum.Failed);
        set
        {
            Filters = value ? Filters | StatusFilterEnum.Failed : Filters & ~StatusFilterEnum.Failed;
            RuntimeJobHistoryTreeData = UpdatePreviewItems();
        }
    }

    /// <summary>
    /// Releases the details held for the current selection when the component is torn down.
    /// </summary>
    public void Dispose()
    {
        DistributionDetailsList?.ForEach(x => x.SafeDispose());
    }

    [Inject] IJSRuntime JsRuntime { get; set; }
    [Inject] IUserNotifyService _notificationService { get; set; } = null!;
    [Inject] IDialogService _dialogService { get; set; } = null!;
}
