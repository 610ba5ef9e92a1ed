/*
 * Shows a user's job execution history in a Telerik grid and lets them inspect, delete, release or
 * restore runs. The render tree is built by hand in BuildRenderTree. When PreviewJobInfo is set,
 * the component renders a details view instead of the grid. Rows come from the history provider's
 * GetHistory and are split by GridMode into held-for-delivery runs or ordinary runs. The list is
 * reloaded on start-up, by the Refresh button and whenever the provider raises OnHistoryChanged.
 * PreviewJobInfo and JobExecutionDatabase together hold the open details view, and this component
 * disposes that database when it replaces it, closes the view or is itself disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Microsoft.Extensions.Hosting;
using Telerik.DataSource.Extensions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    /// <summary>
    /// Blazor component with no markup file; every element and Telerik component is emitted from
    /// BuildRenderTree, and the action handlers below change its fields so the next render shows
    /// the grid or the details view.
    /// </summary>
    public class ActivityHistoryView : ComponentBase, IDisposable
    {
        #region Bindable Properties

        [Parameter]
        public HistoryGridModeEnum GridMode { get; set; }


        /// <summary>
        /// Selects which rows UpdateGridHistory keeps: HoldForDelivery keeps only held runs, and
        /// every other value, None included, keeps only runs that are not held.
        /// </summary>
        public enum HistoryGridModeEnum
        {
            None,
            History,

            HoldForDelivery
        }

        /// <summary>
        /// When non-null, the whole component renders the details container for this entry instead
        /// of the toolbar and grid; setting it back to null returns to the grid.
        /// </summary>
        public SaveJobInfoEntry PreviewJobInfo { get; set; }
        /// <summary>
        /// Database opened for the entry in PreviewJobInfo. This component owns it: it is disposed
        /// before being replaced, when details close, and in Dispose.
        /// </summary>
        public IJobExecutionDatabase JobExecutionDatabase { get; set; }

        #endregion

        #region Private Properties

        [Inject] private IAuditService _auditService { get; set; }

        [Inject] private IUserTransientStorageProvider _userTransientStorageProvider { get; set; }
        [Inject] private IJobHistoryDatabaseRepositoryService _jobExecutionDatabaseProvider { get; set; }
        [Inject] private IBaselineService _baselineService { get; set; }
        [Inject] private IServerLicenseProvider _licensingService { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        [Inject] private SoltaRo.BusinessLayer.AppServices.Settings.IDebugSettingsService _debugSettings { get; set; }
        [Inject] private IUserJobExecutionDatabaseProvider _userJobExecutionDatabaseProvider { get; set; }
        [Inject] private IJobHistoryRepositoryService _jobExecutionHistoryProvider { get; set; }
        [Inject] private IJobInfoFactory _jobInfoFactory { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IPendingJobQueue _pendingJobQueue { get; set; }

        /// <summary>
        /// The grid's data source. UpdateGridHistory clears and refills this same instance rather
        /// than assigning a new collection.
        /// </summary>
        public ObservableCollection<SaveJobInfoEntry> JobHistoryCollection { get; set; } =
            new ObservableCollection<SaveJobInfoEntry>();

        /// <summary>
        /// The first load runs before the subscription, so the grid has rows even if the provider
        /// never raises OnHistoryChanged.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            UpdateGridHistory();
            _jobExecutionHistoryProvider.OnHistoryChanged += OnJobExecutionHistoryProviderOnOnHistoryChanged;
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// InvokeAsync runs the reload and re-render on the component's dispatcher, so the
        /// collection is changed on the renderer's context even when the event is raised from
        /// another thread.
        /// </summary>
        private async void OnJobExecutionHistoryProviderOnOnHistoryChanged()
        {
            await InvokeAsync(UpdateGridHistory);

            await InvokeAsync(StateHasChanged);
        }

        #endregion

        #region Layout

        /// <summary>
        /// Two exclusive layouts: the details container when a preview is open, otherwise a
        /// container div holding the toolbar, a hidden file input and the history grid.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (PreviewJobInfo != null)
            {
                // Builder sequence numbers only need to be fixed and increasing within each
                // fragment, which is why each nested fragment starts again at 0.
                builder.OpenComponent<ActivityHistoryDetailsContainerView>(0);
                builder.AddComponentParameter(1, "PreviewJobInfo", PreviewJobInfo);
                builder.AddComponentParameter(2, "JobExecutionDatabase", JobExecutionDatabase);
                // The details view calls back into OnCloseDetails, which clears the preview and
                // disposes the database so the grid is rendered again.
                builder.AddComponentParameter(3, "OnCloseDetails", EventCallback.Factory.Create(this, OnCloseDetails));
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "activity-content-container");

            builder.OpenComponent<TelerikToolBar>(12);
            builder.AddComponentParameter(13, "Class", "toolbar");
            // Toolbar items: Refresh always, Delete All only in History mode, and an upload label
            // only in QA mode.
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<ToolBarButton>(0);
                toolbar.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateGridHistory));
                toolbar.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Refresh")));
                toolbar.CloseComponent();

                toolbar.OpenComponent<ToolBarButton>(3);
                // Delete All is disabled when the current filtered list is empty and hidden
                // entirely outside History mode, so held runs cannot be wiped from the hold view.
                toolbar.AddComponentParameter(4, "Enabled", JobHistoryCollection.Any());
                toolbar.AddComponentParameter(5, "Visible", GridMode == HistoryGridModeEnum.History);
                toolbar.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAllHistory));
                toolbar.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Delete All")));
                toolbar.CloseComponent();

                // The upload button is a styled label whose for attribute points at the hidden
                // InputFile with id "filerestore" below, so clicking the label opens that file
                // picker.
                if (_debugSettings.IsQAMode)
                {
                    toolbar.OpenComponent<ToolBarTemplateItem>(8);
                    toolbar.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0,
                        "<label for=\"filerestore\" class=\"k-button telerik-blazor k-button-solid k-button-md k-button-rectangle k-rounded-md k-button-solid-base mb-sm \">" +
                        "<span class=\"k-button-icon fa far fa-upload\"></span> " +
                        "<span class=\"k-button-text restore-button\">Upload...</span></label>")));
                    toolbar.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Hidden file input that feeds OnRestore; it is rendered in every mode, but only the
            // QA-mode label above targets it.
            builder.OpenComponent<InputFile>(15);
            builder.AddAttribute(16, "id", "filerestore");
            builder.AddComponentParameter(17, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnRestore));
            builder.AddAttribute(18, "hidden", true);
            builder.CloseComponent();

            // Grid bound to JobHistoryCollection with single-column sorting, filter menus,
            // resizable and reorderable columns and 50 rows per page.
            builder.OpenComponent<TelerikGrid<SaveJobInfoEntry>>(19);
            builder.AddComponentParameter(20, "Sortable", true);
            builder.AddComponentParameter(21, "SortMode", SortMode.Single);
            builder.AddComponentParameter(22, "FilterMode", GridFilterMode.FilterMenu);
            builder.AddComponentParameter(23, "Pageable", true);
            builder.AddComponentParameter(24, "Resizable", true);
            builder.AddComponentParameter(25, "Data", JobHistoryCollection);
            builder.AddComponentParameter(26, "Reorderable", true);
            builder.AddComponentParameter(27, "PageSize", 50);
            builder.AddComponentParameter(28, "Class", "history-grid");
            builder.AddAttribute(29, "GridColumns", (RenderFragment)(columns =>
            {
                // HoldForDelivery and QATestMode are declared as invisible columns, so they take
                // no space in the grid.
                columns.OpenComponent<GridColumn>(0);
                columns.AddComponentParameter(1, "Visible", (bool?)false);
                columns.AddComponentParameter(2, "Field", "HoldForDelivery");
                columns.AddComponentParameter(3, "Title", "HoldForDelivery");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(4);
                columns.AddComponentParameter(5, "Visible", (bool?)false);
                columns.AddComponentParameter(6, "Field", "QATestMode");
                columns.AddComponentParameter(7, "Title", "QATestMode");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(8);
                columns.AddComponentParameter(9, "Field", "Name");
                columns.AddComponentParameter(10, "Title", "Name");
                // The Name cell is a link-styled button that opens the same details view as the
                // Details command button.
                columns.AddAttribute(11, "Template", (RenderFragment<object>)(context => cell =>
                {
                    var jobInfo = context as SaveJobInfoEntry;

                    cell.OpenComponent<TelerikButton>(0);
                    cell.AddComponentParameter(1, "Class", "grid-name-link");
                    cell.AddComponentParameter(2, "FillMode", "link");
                    cell.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetails(jobInfo)));
                    cell.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, jobInfo?.Name)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(12);
                columns.AddComponentParameter(13, "Field", "StartTime");
                columns.AddComponentParameter(14, "Title", "Start");
                columns.AddComponentParameter(15, "Filterable", true);
                // Start and End filter with a date picker using month/day/year, while the cells
                // show the general short date-and-time format "g".
                columns.AddComponentParameter(16, "FilterEditorType", (GridFilterEditorType?)GridFilterEditorType.DatePicker);
                columns.AddComponentParameter(17, "FilterEditorFormat", "MM/dd/yyyy");
                columns.AddComponentParameter(18, "DisplayFormat", "{0:g}");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(19);
                columns.AddComponentParameter(20, "Field", "EndTime");
                columns.AddComponentParameter(21, "Title", "End");
                columns.AddComponentParameter(22, "Filterable", true);
                columns.AddComponentParameter(23, "FilterEditorType", (GridFilterEditorType?)GridFilterEditorType.DatePicker);
                columns.AddComponentParameter(24, "FilterEditorFormat", "MM/dd/yyyy");
                columns.AddComponentParameter(25, "DisplayFormat", "{0:g}");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(26);
                columns.AddComponentParameter(27, "Field", "Elapsed");
                columns.AddComponentParameter(28, "Title", "Elapsed");
                columns.AddComponentParameter(29, "Filterable", false);
                // The colons are escaped because TimeSpan custom formats need literal separators;
                // for example, 1 hour 2 minutes 3 seconds shows as 01:02:03.
                columns.AddComponentParameter(30, "DisplayFormat", "{0:hh\\:mm\\:ss}");
                columns.CloseComponent();

                // QA-only column that shows test outcomes; it filters through a checkbox list of
                // TestStatusFilter values.
                if (_debugSettings.IsQAMode)
                {
                    columns.OpenComponent<GridColumn>(31);
                    columns.AddComponentParameter(32, "Field", "TestStatusFilter");
                    columns.AddComponentParameter(33, "Title", "Test Results");
                    columns.AddComponentParameter(34, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                    columns.AddAttribute(35, "Template", (RenderFragment<object>)(context => cell =>
                    {
                        var jobInfo = context as SaveJobInfoEntry;

                        cell.OpenElement(0, "div");
                        cell.AddAttribute(1, "style", "display: flex; gap: 5px; align-items: center");
                        // Only the exact values "Pass" and "Fail" get an icon; any other value, or
                        // a null entry, shows only the message text.
                        if (jobInfo?.TestStatusFilter == "Pass")
                        {
                            cell.AddMarkupContent(2, "<i style=\"color: green\" class=\" fa far fa-check\"></i>");
                        }
                        if (jobInfo?.TestStatusFilter == "Fail")
                        {
                            cell.AddMarkupContent(3, "<i style=\"color: darkred\" class=\" fa far fa-hexagon-exclamation\"></i>");
                        }
                        cell.AddContent(4, jobInfo?.TestStatusMessage);
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                }

                columns.OpenComponent<GridColumn>(36);
                columns.AddComponentParameter(37, "Field", "StatusFilter");
                columns.AddComponentParameter(38, "Title", "Status");
                columns.AddComponentParameter(39, "FilterMenuType", (FilterMenuType?)FilterMenuType.CheckBoxList);
                columns.AddAttribute(40, "Template", (RenderFragment<object>)(context => cell =>
                {
                    var jobInfo = context as SaveJobInfoEntry;

                    cell.OpenElement(0, "div");
                    cell.AddAttribute(1, "style", "display: flex; gap: 5px; align-items: center");
                    // Icons are chosen from the exact StatusFilter strings "Success", "Warnings"
                    // and "Failure"; the text shown next to them comes from Status, not
                    // StatusFilter.
                    if (jobInfo?.StatusFilter == "Success")
                    {
                        cell.AddMarkupContent(2, "<i style=\"color: green\" class=\" fa far fa-check\"></i>");
                    }
                    if (jobInfo?.StatusFilter == "Warnings")
                    {
                        cell.AddMarkupContent(3, "<i style=\"color: orange\" class=\" fa far fa-triangle-exclamation\"></i>");
                    }
                    if (jobInfo?.StatusFilter == "Failure")
                    {
                        cell.AddMarkupContent(4, "<i style=\"color: darkred\" class=\" fa far fa-hexagon-exclamation\"></i>");
                    }
                    cell.AddContent(5, jobInfo?.Status);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridCommandColumn>(41);
                columns.AddComponentParameter(42, "Width", "180px");
                // Per-row actions: Details always, View Baseline in QA mode, Release All and
                // Cancel Hold only for held runs, and Delete always.
                columns.AddAttribute(43, "ChildContent", (RenderFragment<object>)(parentContext => commands =>
                {
                    var saveJobInfo = parentContext as SaveJobInfoEntry;

                    commands.OpenElement(0, "div");
                    commands.AddAttribute(1, "class", "grid-commands");

                    commands.OpenComponent<GridCommandButton>(2);
                    commands.AddComponentParameter(3, "Class", "icon-button");
                    commands.AddComponentParameter(4, "Title", "Details");
                    commands.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => ShowDetails(saveJobInfo)));
                    commands.AddComponentParameter(6, "Icon", (object)"fa far fa-info-circle");
                    commands.CloseComponent();

                    if (_debugSettings.IsQAMode)
                    {
                        commands.OpenComponent<GridCommandButton>(7);
                        commands.AddComponentParameter(8, "Class", "icon-button");
                        commands.AddComponentParameter(9, "Title", "View Baseline");
                        commands.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => ShowBaselineDetails(saveJobInfo)));
                        commands.AddComponentParameter(11, "Icon", (object)"fa fas fa-info-circle");
                        commands.CloseComponent();
                    }

                    // Release and Cancel Hold are offered only while the row's HoldForDelivery
                    // flag is set.
                    if (saveJobInfo.HoldForDelivery)
                    {
                        commands.OpenComponent<GridCommandButton>(12);
                        commands.AddComponentParameter(13, "Class", "icon-button");
                        commands.AddComponentParameter(14, "Title", "Release All");
                        commands.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => OnReleaseReports(saveJobInfo)));
                        commands.AddComponentParameter(16, "Icon", (object)"fa far fa-paper-plane");
                        commands.CloseComponent();

                        commands.OpenComponent<GridCommandButton>(17);
                        commands.AddComponentParameter(18, "Class", "icon-button");
                        commands.AddComponentParameter(19, "Title", "Cancel Hold");
                        commands.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => ClearHoldForDeliveryWorkflow(saveJobInfo)));
                        commands.AddComponentParameter(21, "Icon", (object)"fa far fa-plane-slash");
                        commands.CloseComponent();
                    }

                    commands.OpenComponent<GridCommandButton>(22);
                    commands.AddComponentParameter(23, "Class", "icon-button");
                    commands.AddComponentParameter(24, "Title", "Delete");
                    commands.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => OnDeleteHistoryItem(saveJobInfo)));
                    commands.AddComponentParameter(26, "Icon", (object)"fa far fa-trash");
                    commands.CloseComponent();

                    commands.CloseElement();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds the grid rows: it fetches the full history, keeps held or non-held runs
        /// depending on GridMode, replaces the collection contents and requests a render. For
        /// example, with three runs of which one is held, HoldForDelivery mode shows one row and
        /// History mode shows two. It is called from OnInitializedAsync, the Refresh button and the
        /// history-changed handler.
        /// </summary>
        private void UpdateGridHistory()
        {
            var historyItems = _jobExecutionHistoryProvider.GetHistory();

            if (GridMode == HistoryGridModeEnum.HoldForDelivery)
            {
                historyItems = historyItems.Where(x => x.HoldForDelivery).ToList();
            }
            else
            {
                historyItems = historyItems.Where(x => !x.HoldForDelivery).ToList();
            }

            JobHistoryCollection.Clear();
            JobHistoryCollection.AddRange(historyItems);

            // The render request is queued through InvokeAsync and is not awaited here.
            InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Restores a run from an uploaded SQLite history file. The upload is copied into memory,
        /// written as temp.db into a temporary folder and opened as a job execution database. Its
        /// job info supplies the execution id under which the database is committed to history
        /// storage. Any failure along the way is reported to the user and nothing is committed.
        /// </summary>
        private async Task OnRestore(InputFileChangeEventArgs args)
        {
            try
            {
                var ms = new MemoryStream();

                // OpenReadStream fails when the file is larger than 500,000,000 bytes, and that
                // failure reaches the catch block below.
                await using var readStream = args.File.OpenReadStream(maxAllowedSize: 500000000);

                {
                    int read = 0;
                    int totalRead = 0;
                    var buffer = new byte[1024 * 10];


                    // Copies the upload in 10 KB chunks until ReadAsync returns 0 at end of
                    // stream.
                    while ((read = await readStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        totalRead += read;
                        await ms.WriteAsync(buffer, 0, read);
                    }
                }

                // Using declarations dispose in reverse order, so the database opened below is
                // disposed before this temporary folder at the end of the method.
                using var restoreFolder = _userTransientStorageProvider.GetTemporaryFolder();
                var destPath = restoreFolder.GetFullFilePath($"temp.db");

                ms.SaveToFile(destPath);

                // Opens the copy by the name "temp" within the same folder that temp.db was
                // written to.
                using var db = new SqlLiteJobExecutionDatabase("temp", restoreFolder, NullLogger.Instance);

                {
                    var executionId = db.GetJobInfo()?.ExecutionId;

                    // A file with no job info, or one whose execution id is null or empty, is
                    // rejected before anything is committed.
                    if (string.IsNullOrEmpty(executionId))
                    {
                        throw new Exception("Unable to load job information from history database");
                    }

                    _jobExecutionDatabaseProvider.CommitToHistory(executionId, db, JobDatabaseStorageType.History);
                }
            }
            catch (Exception err)
            {
                // Errors are shown as notifications rather than thrown, because this runs as a UI
                // event callback.
                _notificationService.ShowError(err);
            }
        }


        /// <summary>
        /// Deletes one run after the user confirms; the prompt formats the start time with "g" and
        /// quotes the job name. The grid itself is not changed here, and rows are reloaded only
        /// through OnHistoryChanged or Refresh.
        /// </summary>
        private async Task OnDeleteHistoryItem(SaveJobInfoEntry jobInfo)
        {
            try
            {
                if (await _notificationService.ShowConfirm("Confirmation", $"Delete the {jobInfo.StartTime:g} run of '{jobInfo.Name}'?") == false)
                    return;

                _jobExecutionHistoryProvider.DeleteHistory(jobInfo.ExecutionId);
            }
            catch (Exception err)
            {
                _notificationService.ShowError(err);
            }
        }


        /// <summary>
        /// Clears the hold on a run. It opens the run's history database, reads jobinfo.json at the
        /// root (empty folder path), sets HoldForDelivery to false, writes it back and commits the
        /// database to history again. After the next reload the run leaves the hold view and
        /// appears among ordinary history.
        /// </summary>
        public async Task ClearHoldForDeliveryWorkflow(SaveJobInfoEntry parentJob)
        {
            try
            {

                if (await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to cancel the release hold on this job?") == false)
                    return;

                // The database is disposed when the method ends, which is after the commit call
                // has returned.
                using var database = _userJobExecutionDatabaseProvider.GetJobExecutionDatabase(parentJob.ExecutionId,
                    JobDatabaseStorageType.History);


                var jobInfo = database.GetFile<SaveJobInfoEntry>(string.Empty, "jobinfo.json");
                jobInfo.HoldForDelivery = false;

                database.UpdateFile<SaveJobInfoEntry>(string.Empty, "jobinfo.json", jobInfo);

                _jobExecutionDatabaseProvider.CommitToHistory(parentJob.ExecutionId, database,
                    JobDatabaseStorageType.History);
            }
            catch (Exception err)
            {
                _notificationService.ShowError(err);
            }
        }


        /// <summary>
        /// Opens the details view for a history row. The previously open database is disposed
        /// before the new one is opened, so at most one is held at a time. If opening fails, both
        /// preview fields are cleared so the grid is rendered and the error is shown.
        /// </summary>
        private void ShowDetails(SaveJobInfoEntry saveJobInfo)
        {
            try
            {
                JobExecutionDatabase?.SafeDispose();

                JobExecutionDatabase = _userJobExecutionDatabaseProvider.GetJobExecutionDatabase(saveJobInfo.ExecutionId,
                    JobDatabaseStorageType.History);


                PreviewJobInfo = saveJobInfo;
            }
            catch(Exception err)
            {
                PreviewJobInfo = null;
                JobExecutionDatabase = null;
                _notificationService.ShowError(err);
            }
        }


        /// <summary>
        /// QA-only view of the baseline linked to a run through its SourceJobId. A missing baseline
        /// is turned into an exception. The current database is disposed only after a baseline was
        /// found, and the preview shows the job info read from the baseline database, not the
        /// clicked row.
        /// </summary>
        private void ShowBaselineDetails(SaveJobInfoEntry sourceJobInfo)
        {
            try
            {
                var database = _baselineService.GetBaselineItem(sourceJobInfo.SourceJobId);

                if (database == null)
                    throw new Exception("Baseline not found.");

                JobExecutionDatabase?.SafeDispose();

                var jobInfo = database.GetJobInfo();

                JobExecutionDatabase = database;

                PreviewJobInfo = jobInfo;
            }
            catch (Exception err)
            {
                PreviewJobInfo = null;
                JobExecutionDatabase = null;
                _notificationService.ShowError(err);
            }
        }

        /// <summary>
        /// Closes the details view. PreviewJobInfo is cleared first, so the grid is rendered even
        /// if disposing the database throws.
        /// </summary>
        private void OnCloseDetails()
        {
            try
            {
                PreviewJobInfo = null;

                JobExecutionDatabase?.SafeDispose();

                JobExecutionDatabase = null;
            }
            catch (Exception err)
            {
                _notificationService.ShowError(err);
            }
        }

        /// <summary>
        /// Releases a held run's files. After confirmation it reads the runtime history from the
        /// run's stored database and builds a release job from the name, execution id and those
        /// items. It then writes an audit message and hands the job to the pending job queue; the
        /// release itself is carried out by whatever processes that queue.
        /// </summary>
        private async Task OnReleaseReports(SaveJobInfoEntry saveJobInfo)
        {
            try
            {
                if (await _notificationService.ShowConfirm("Confirmation", "Are you sure you want to release the files from this job?") == false)
                    return;

                using var database = _userJobExecutionDatabaseProvider.GetJobExecutionDatabase(saveJobInfo.ExecutionId,
                    JobDatabaseStorageType.History);

                var historyItems = database.GetRuntimeJobHistory();

                var jobInfo = _jobInfoFactory.CreateReleaseReportsJobInfo(saveJobInfo.Name, saveJobInfo.ExecutionId,
                    historyItems.ToList());

                // The audit object context covers both the log message and the enqueue call, and
                // it is disposed when the method returns.
                using var auditTracker = _auditService.SetObjectContext(ObjectCategoryEnum.Workflow,
                    "Job", jobInfo.Name);
                _auditService.LogMessage("Release reports");

                _pendingJobQueue.EnqueueJobInfo(jobInfo);
            }
            catch (Exception err)
            {
                _notificationService.ShowError(err);
            }
        }

        /// <summary>
        /// Deletes every history item after confirmation; like a single delete, the grid reloads
        /// only when OnHistoryChanged fires or Refresh is pressed.
        /// </summary>
        private async Task DeleteAllHistory()
        {
            try
            {
                if (await _notificationService.ShowConfirm("Clear History", $"Delete all job history items?") == false)
                    return;

                _jobExecutionHistoryProvider.DeleteAll();
            }
            catch (Exception err)
            {
                _notificationService.ShowError(err);
            }
        }

        /// <summary>
        /// Unsubscribing stops the provider from calling this component after it is gone; the open
        /// details database, if any, is disposed here too.
        /// </summary>
        public void Dispose()
        {
            _jobExecutionHistoryProvider.OnHistoryChanged -= OnJobExecutionHistoryProviderOnOnHistoryChanged;

            JobExecutionDatabase?.Dispose();
        }

        #endregion
    }
}
