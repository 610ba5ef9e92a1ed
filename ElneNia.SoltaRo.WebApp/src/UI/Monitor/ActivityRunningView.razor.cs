/*
 * Shows the jobs the execution monitor reports as running, in a Telerik grid built by hand in
 * BuildRenderTree, with a toolbar for opening the run-jobs and run-tests dialogs and for
 * refreshing. On initialization it reads the QA flag, subscribes to the monitor's OnUpdate event
 * and caches the current workspace Id and a map of workspace Ids to names. Each monitor update
 * re-renders the component, and the grid reads JobList again. Jobs from other workspaces are
 * listed under a generic label, with cancel disabled and no detail grid. Dispose removes the event
 * subscription.
 */
#pragma warning disable 1591

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Telerik.Blazor.Components;
    using BusinessLayer.AppServices.Execution.History;
    using BusinessLayer.AppServices.Execution.Runner.Interfaces;
    using BusinessLayer.AppServices.Execution.Runner.Model;
    using BusinessLayer.AppServices.Settings;
    using BusinessLayer.AppServices.Workspaces;
    using BusinessLayer.Execution.Runner.Model;
    using MudBlazor;
    using Plugin.Common.Application.Storage;
    using Web.Common.UI.License;
    using Web.Common.UI.Notification;
    using BusinessLayer.AppServices.LoadBalancer;
    using WebApp.UI.Dialogs;
    using ElneNia.Utils.Static;

    public class ActivityRunningView : ComponentBase, IDisposable
    {

        [Inject]
        private ILoadBalancerRepositoryService _loadBalancerRepositoryService { get; set; }

        [Inject]
        private IServerLicenseProvider _serverLicenseProvider { get; set; }

        [Inject]
        private IDebugSettingsService _debugSettings { get; set; }

        [Inject]
        private IDialogService _dialogService { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Inject]
        private IJobExecutionMonitor jobExecutionMonitor { get; set; }

        [Inject]
        private IWorkspaceLocator _workspaceLocator { get; set; }

        [Inject]
        private IWorkspaceRepositoryService _workspaceRepositoryService { get; set; }

        private bool _qaMode;

        public SaveJobInfoEntry PreviewJobInfo { get; set; }

        public IJobExecutionDatabase DiagnosticsJobLoggingService { get; set; }

        public bool ShowActivityGrid => jobExecutionMonitor.JobList.Any();

        public bool PreviousShowActivityGrid { get; set; }

        public ObservableCollection<SaveJobInfoEntry> JobHistoryCollection { get; set; } = new ObservableCollection<SaveJobInfoEntry>();

        private TelerikGrid<RunningJobViewModel> _gridRunningJobs;
        private string _workspaceId;
        private Dictionary<string, string> _workspaceNameMap;

        #region Layout

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can diff frames. Each nested
        /// fragment gets its own builder, so its numbering restarts at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "activity-content-container");

            builder.OpenComponent<TelerikToolBar>(2);
            builder.AddAttribute(3, "Class", "toolbar");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildToolBarButtons);
            builder.CloseComponent();

            builder.OpenElement(5, "div");
            // The logo shows only while no jobs are running. The grid below is hidden by CSS class
            // rather than left out of the tree, so the same grid instance and its sort and column
            // order stay alive while the list is empty.
            builder.AddAttribute(6, "class", "job-content-logo " + (jobExecutionMonitor.JobList.Count > 0 ? "hidden" : ""));
            builder.CloseElement();

            builder.OpenComponent<TelerikGrid<RunningJobViewModel>>(7);
            builder.AddAttribute(8, "Resizable", true);
            builder.AddAttribute(9, "Class", jobExecutionMonitor.JobList.Count == 0 ? "history-grid hidden" : "history-grid");
            builder.AddAttribute(10, "SortMode", Telerik.Blazor.SortMode.Single);
            builder.AddAttribute(11, "Pageable", false);
            builder.AddAttribute(12, "Sortable", true);
            builder.AddAttribute(13, "Reorderable", true);
            builder.AddAttribute(14, "Data", jobExecutionMonitor.JobList);
            builder.AddAttribute(15, "GridColumns", (RenderFragment)BuildRunningJobColumns);
            // The detail row of each job calls BuildRuntimeJobsGrid. For jobs from another
            // workspace it renders nothing.
            builder.AddAttribute(16, "DetailTemplate", (RenderFragment<RunningJobViewModel>)(detail => detailBuilder => BuildRuntimeJobsGrid(detailBuilder, detail)));
            builder.AddComponentReferenceCapture(17, grid => _gridRunningJobs = (TelerikGrid<RunningJobViewModel>)grid);
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildToolBarButtons(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ToolBarButton>(0);
            builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowRunJobsScreen));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Run Jobs...")));
            builder.CloseComponent();

            builder.OpenComponent<ToolBarButton>(3);
            builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTestJobsScreen));
            // The QA flag is read once in OnInitializedAsync, so a change to the setting shows
            // only after the component is created again.
            builder.AddAttribute(5, "Visible", _qaMode);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Run Tests...")));
            builder.CloseComponent();

            builder.OpenComponent<ToolBarButton>(7);
            // Refresh only re-renders, which makes the grid read the monitor's JobList again.
            builder.AddAttribute(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StateHasChanged));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Refresh")));
            builder.CloseComponent();
        }

        private void BuildRunningJobColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", "Name");
            builder.AddAttribute(2, "Title", "Name");
            builder.AddAttribute(3, "Template", (RenderFragment<object>)(context => cell =>
            {
                var job = context as RunningJobViewModel;
                cell.OpenElement(0, "div");
                // Rows whose workspace differs from the one the locator reports get a CSS class
                // that marks them as belonging to another workspace.
                cell.AddAttribute(1, "class", job.WorkspaceId != _workspaceLocator.GetWorkspaceId() ? "other-workspace-running-job-name" : "");
                cell.AddContent(2, GetRunningJobDisplay(job));
                cell.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(4);
            builder.AddAttribute(5, "Field", "Elapsed");
            builder.AddAttribute(6, "Title", "Elapsed");
            builder.AddAttribute(7, "Filterable", true);
            builder.AddAttribute(8, "DisplayFormat", "{0:hh\\:mm\\:ss}");
            builder.AddAttribute(9, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(0, (context as RunningJobViewModel).Elapsed.ToString("hh\\:mm\\:ss"))));
            builder.CloseComponent();

            builder.OpenComponent<GridColumn>(10);
            builder.AddAttribute(11, "Field", "Status");
            builder.AddAttribute(12, "Title", "Status");
            builder.AddAttribute(13, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(0, (context as RunningJobViewModel).Status)));
            builder.CloseComponent();

            builder.OpenComponent<GridCommandColumn>(14);
            builder.AddAttribute(15, "Width", "180px");
            builder.AddAttribute(16, "ChildContent", (RenderFragment<object>)(parentContext => commands =>
            {
                var job = parentContext as RunningJobViewModel;
                commands.OpenElement(0, "div");
                commands.AddAttribute(1, "class", "grid-commands");
                commands.OpenComponent<GridCommandButton>(2);
                // Cancel is enabled only for jobs in the workspace cached at initialization.
                commands.AddAttribute(3, "Enabled", job.WorkspaceId == _workspaceId);
                commands.AddAttribute(4, "Class", "icon-button");
                commands.AddAttribute(5, "Title", "Cancel");
                // The lambda captures this row's job, so each button cancels its own row's job.
                commands.AddAttribute(6, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => OnCancelJob(job)));
                commands.AddAttribute(7, "Icon", (object)"fa far fa-stop-circle");
                commands.CloseComponent();
                commands.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void BuildRuntimeJobsGrid(RenderTreeBuilder builder, RunningJobViewModel job)
        {
            // Jobs from other workspaces get an empty detail area and no nested grid.
            if (job.WorkspaceId != _workspaceId)
                return;

            builder.OpenComponent<TelerikGrid<RunningRuntimeJobViewModel>>(0);
            builder.AddAttribute(1, "Resizable", true);
            builder.AddAttribute(2, "SortMode", Telerik.Blazor.SortMode.Single);
            builder.AddAttribute(3, "FilterMode", Telerik.Blazor.GridFilterMode.FilterMenu);
            builder.AddAttribute(4, "Sortable", true);
            // The nested grid binds directly to the job's RunningRuntimeJobs collection, so it
            // shows whatever the view model holds at render time.
            builder.AddAttribute(5, "Data", job.RunningRuntimeJobs);
            builder.AddAttribute(6, "GridColumns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridColumn>(0);
                columns.AddAttribute(1, "Field", "Name");
                columns.AddAttribute(2, "Title", "Name");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(3);
                columns.AddAttribute(4, "Field", "Elapsed");
                columns.AddAttribute(5, "Title", "Elapsed");
                columns.AddAttribute(6, "Filterable", false);
                columns.AddAttribute(7, "DisplayFormat", "{0:hh\\:mm\\:ss}");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(8);
                columns.AddAttribute(9, "Field", "Status");
                columns.AddAttribute(10, "Title", "Status");
                columns.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion

        protected override async Task OnInitializedAsync()
        {
            // The QA flag and workspace Id are read only here, so later changes are not picked up
            // while the component lives.
            _qaMode = _debugSettings.IsQAMode;
            // The subscription is removed in Dispose. Without that, the monitor would keep calling
            // StateHasChanged on a discarded component.
            jobExecutionMonitor.OnUpdate += OnJobExecutionMonitorOnOnUpdate;

            _workspaceId = _workspaceLocator.GetWorkspaceId();

            // ToDictionary throws ArgumentException if two workspace settings share an Id, which
            // would fail initialization.
            _workspaceNameMap = _workspaceRepositoryService
                .GetAllWorkspaceSettings()
                .ToDictionary(x => x.Id, x => x.Name);
            
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Update the job activity list for the grid
        /// </summary>
        private async void OnJobExecutionMonitorOnOnUpdate()
        {
            // The monitor may raise OnUpdate from a thread other than the renderer's. InvokeAsync
            // moves StateHasChanged onto the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Maps a server Id to its display name. The cache only grows and is never invalidated
        /// while the component lives, so a renamed server keeps its first name.
        /// </summary>
        private Dictionary<string, string> _serverNameCache = new Dictionary<string, string>();

        /// <summary>
        /// A null id returns null without touching the cache. An id with no load-balancer entry
        /// caches the id itself, so "s1" with no entry returns "s1" on this call and every later
        /// one without a second lookup.
        /// </summary>
        private string GetServerName(string id)
        {
            if (id == null)
                return null;

            if (!_serverNameCache.ContainsKey(id))
            {
                var serverItem = _loadBalancerRepositoryService.GetEntry(id);

                _serverNameCache[id] = serverItem?.Name ?? id;
            }

            return _serverNameCache[id];
        }


        #region Show Test and Run Jobs dialog buttons

        private async Task ShowTestJobsScreen()
        {
            try
            {
                var dlg = _dialogService.Show<RunTestsDialog>("Run Tests", new DialogParameters(),
                    new DialogOptions()
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true,
                    });

                // Waits until the dialog closes and ignores its result. A failure while showing or
                // awaiting it becomes an error notification instead of escaping the click handler.
                await dlg.Result;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task ShowRunJobsScreen()
        {
            try
            {
                var dlg = _dialogService.Show<RunJobsDialog>("Run Jobs", new DialogParameters(),
                    new DialogOptions()
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true,
                    });

                // Same flow as the test dialog: wait for close, discard the result, report errors
                // as a notification.
                await dlg.Result;
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Cancel a running job
        /// </summary>
        /// <param name="context">A Running Grid Job Model</param>
        private async Task OnCancelJob(RunningJobViewModel context)
        {
            try
            {
                // The job is cancelled only after the user confirms. Declining returns without
                // calling the monitor.
                bool confirm = await _notificationService.ShowConfirm(
                    "Cancel Job",
                    $"Are you sure you want to cancel the job '{context.Name}'?");

                if (!confirm) return;

                // Cancellation is addressed by both workspace Id and execution Id. An exception
                // from the confirm prompt or from Cancel is reported to the user, not rethrown.
                await jobExecutionMonitor.Cancel(context.WorkspaceId, context.ExecutionId);
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        #endregion

        public void Dispose()
        {
            jobExecutionMonitor.OnUpdate -= OnJobExecutionMonitorOnOnUpdate;
        }

        /// <summary>
        /// Builds the text for the Name column. With exactly one known workspace, or when the job
        /// belongs to the current workspace, it is the job name. Otherwise it is a generic label:
        /// with map {a: "Prod", b: "Test"}, current workspace a and a job in b, it returns "Running
        /// job from environment 'Test'".
        /// </summary>
        private string GetRunningJobDisplay(RunningJobViewModel jobViewModel)
        {
            if (_workspaceNameMap.Count == 1)
            {
                return jobViewModel.Name;
            }
            else
            {
                if (_workspaceLocator.GetWorkspaceId() == jobViewModel.WorkspaceId)
                {
                    // the job is in this environment
                    return jobViewModel.Name;
                }

                // A workspace Id that is not in the map, including when the map is empty, is shown
                // as the raw Id.
                var workspaceName = _workspaceNameMap.GetValueOrNull(jobViewModel.WorkspaceId) ?? jobViewModel.WorkspaceId;

                return $"Running job from environment '{workspaceName}'";

            }
        }
    }
}
