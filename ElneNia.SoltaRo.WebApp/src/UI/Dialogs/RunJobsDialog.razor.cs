/*
 * Implements a dialog that lets a user pick jobs from a navigation tree, preview the runtime jobs
 * they expand into, choose a run mode and logging and notification options, and queue the result.
 * On initialization it fills the run modes, reads notification defaults from settings, loads the
 * navigation tree and, if given, preloads InitialSelectedItems. Double-click, the move action and
 * drag-and-drop all go through LoadItems, which appends job entries to RuntimeJobTree. OnOK checks
 * the license and test folder, gathers the selected runtime jobs into one job info, redirects them
 * to the test distributor in test mode, then audits and enqueues it and closes the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs;

public partial class RunJobsDialog : ComponentBase
{
    [Inject]
    private IAuditService _auditService { get; set; }

    [Inject]
    private ISettingsRepositoryService _settingsService { get; set; }

    [Inject]
    private IServerLicenseProvider _serverLicenseProvider { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// Each entry is passed to GetJobsByIdNameOrPath during initialization; a null or empty list
    /// skips the preload.
    /// </summary>
    [Parameter]
    public List<string> InitialSelectedItems { get; set; }

    public List<RunModeType> RunModes { get; set; }

    /// <summary>
    /// OnOK compares ID against the literals "prod", "hold" and "test".
    /// </summary>
    public class RunModeType
    {
        public RunModeType(string id, string name)
        {
            ID = id;
            Name = name;
        }
        public string Name { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// Holds a RunModeType ID: "hold" sets HoldForDelivery on the job info, "test" reroutes output
    /// to TestFolder, and any other value such as "prod" leaves both off.
    /// </summary>
    public string SelectedRunMode { get; set; }

    #region Step 1

    public List<NavigationViewModel> TreeHierarchy { get; set; } = [];
    private IEnumerable<object> _treeExpandedItems;

    public IEnumerable<object> TreeSelection { get; set; } = [];

    /// <summary>
    /// Every assignment, including the one in LoadTree, runs UpdateTreeExpansion so node icons
    /// follow the expanded set.
    /// </summary>
    public IEnumerable<object> TreeExpandedItems
    {
        get => _treeExpandedItems;
        set
        {
            _treeExpandedItems = value;
            UpdateTreeExpansion();
        }
    }

    #endregion Step 1

    #region Step 2


    /// <summary>
    /// LoadItems only ever adds TreeJobViewModel entries, which OnOK relies on when it casts;
    /// entries are appended, so loading the same job twice lists it twice.
    /// </summary>
    public List<TreeViewModel> RuntimeJobTree { get; set; } = [];

    public TelerikTreeView RuntimeJobTreeRef { get; set; }

    public IEnumerable<object> RuntimeTreeExpandedItems { get; set; } = [];

    public bool IsLoadingPreview { get; set; }

    public bool HasRuntimeJobs => RuntimeJobTree.Any();

    #endregion Step 2

    #region Step 3
    
    public bool HoldForDelivery { get; set; }

    public bool VerboseLogging { get; set; }
    public bool SendOnFailureOnly { get; set; }
    private bool _traceLogging;
    /// <summary>
    /// Reads and writes are both gated on VerboseLogging: setting true while verbose is off stores
    /// false, so turning verbose on later does not bring tracing back.
    /// </summary>
    public bool TraceLogging
    { 
        get=> _traceLogging && VerboseLogging;
        set=> _traceLogging=value && VerboseLogging;
    }
    public string NotifyEmail { get; set; }

    /// <summary>
    /// Required in test mode; OnOK rejects an empty value up front and a missing directory inside
    /// the test loop.
    /// </summary>
    public string TestFolder { get; set; }
    #endregion Step 3

    #region FormFlow

    public int ActiveTabIndex { get; set; }

    #endregion FormFlow

    #region Services

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    [Inject]
    private IPendingJobQueue _pendingJobQueue { get; set; }

    [Inject]
    private IJobInfoFactory _jobInfoFactory { get; set; }

    [Inject]
    private IRuntimeJobCreatorFactory _runtimeJobCreatorFactory { get; set; }

    private IJobDatabaseServiceRw _jobDatabaseServiceRw;

    [Inject]
    private IJobDatabaseServiceRw JobDatabaseServiceRw
    {
        get => _jobDatabaseServiceRw;
        set
        {
            _jobDatabaseServiceRw = value;
        }
    }

    #endregion Services

    protected async override Task OnInitializedAsync()
    {
        try
        {
            RunModes=new List<RunModeType> { 
                new RunModeType("prod","Production Run"),
                new RunModeType("hold","Hold for Delivery"),
                new RunModeType("test","Test Run")
            };
            SelectedRunMode = "prod";

            NotifyEmail = _settingsService.GetSettings().NotificationEmail;
            SendOnFailureOnly = _settingsService.GetSettings().NotificationFailuresOnly;

            // The tree is built before any preload so the navigation side is ready whatever
            // LoadItems does.
            LoadTree();

            if (InitialSelectedItems != null && InitialSelectedItems.Count > 0)
            {
                await LoadItems(InitialSelectedItems);
            }
            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
            // Errors are shown to the user instead of propagating, so the dialog still renders.
            _notificationService.ShowError(ex);
        }
    }

    private void LoadTree()
    {

        TreeHierarchy = JobDatabaseServiceRw.GetNavigationHierarchy().Select(x =>
        {
            return new NavigationViewModel(x);
        }).ToList();

        // Keeps the expanded state across a reload by matching Ids, because the reload creates new
        // node instances; on the first call TreeExpandedItems is null and nothing is expanded.
        var expandedIds = TreeExpandedItems?.OfType<NavigationViewModel>().Select(x => x.Id).ToList() ?? new List<string>();

        // Assigns through the property setter, which also refreshes the node icons.
        TreeExpandedItems = TreeHierarchy.Flatten(x => x.Items).Where(x => expandedIds.Contains(x.Id)).ToList();

        InvokeAsync(StateHasChanged);
    }

    private void UpdateTreeExpansion()
    {
        try
        {
            var expandedItems = TreeExpandedItems.OfType<NavigationViewModel>().ToList();

            TreeHierarchy.Flatten(x => x.Items).ToList().ForEach(x =>
            {
                x.UpdateNodeIcon(expandedItems);
            });

            // Gives the bound tree a new list reference holding the same nodes after their icons
            // change.
            TreeHierarchy = new List<NavigationViewModel>(TreeHierarchy);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Returned inside the dialog result; OnOK always sets Success to true.
    /// </summary>
    public class CompleteEventArgs { public bool Success { get; set; } }

    private void OnCancel()
    {
        MudDialog.Cancel();
    }
    
    private void OnOK()
    {
        try
        {
            // The license is checked before any job is built, so an invalid license queues
            // nothing.
            if  (!_serverLicenseProvider.GetLicense().AllowAccess)
            {
                throw new Exception("Unable to run job: "+_serverLicenseProvider.GetLicense().LicenseValidityMessage);
            }
            if (SelectedRunMode=="test" && string.IsNullOrEmpty(TestFolder))
            {
                throw new Exception("Missing Test Folder");
            }

            // Names every top-level job joined by ", ", for example "A, B", including jobs whose
            // runtime children are all unselected; this becomes the job info name used for
            // auditing.
            var selectedJobs = RuntimeJobTree.Select(x => (x as TreeJobViewModel).Name).ToDelimitedList(", ");

            // Only runtime children marked IsSelected are run.
            var runtimeJobs = RuntimeJobTree.SelectMany(x => (x as TreeJobViewModel).Items).Where(x => x.IsSelected).Select(x => x.RuntimeJob).ToList();

            // With nothing selected, nothing is queued, yet the dialog still closes reporting
            // success.
            if (runtimeJobs.Any())
            {
                var jobInfo=_jobInfoFactory.CreateJobInfo
                (
                    selectedJobs,
                    runtimeJobs,
                    InvocationMethodEnum.Manual
                );

                jobInfo.TraceLogging=TraceLogging;
                jobInfo.VerboseLogging=VerboseLogging;
                jobInfo.NotificationEmail=NotifyEmail;
                jobInfo.NotificationFailureOnly=SendOnFailureOnly;
                jobInfo.HoldForDelivery = SelectedRunMode=="hold";

                if (SelectedRunMode=="test")
                {
                    // One timestamp for the whole run gives every runtime job the same folder
                    // name: format "s" yields yyyy-MM-ddTHH:mm:ss, and replacing '-', 'T' and ':'
                    // with '_' gives "Test yyyy_MM_dd_HH_mm_ss".
                    var currentTime = DateTime.Now;
                    foreach (RuntimeJobV5 runtimeJob in runtimeJobs)
                    {
                        // A missing folder throws from inside the loop, after earlier jobs may
                        // already have been changed; the job info is then never queued.
                        if (!Directory.Exists(TestFolder))
                        {
                            throw new Exception(
                                $"Invalid Test Folder {TestFolder}"
                            );
                        }
                        // Replaces all destinations with the test distributor alone, so a test run
                        // does not deliver to its configured targets.
                        runtimeJob.DestinationTypes = new List<string>() { TestDistributor.DistributorID };
                        var testFolderName = $"Test {currentTime.ToString("s").Replace('-','_').Replace('T','_').Replace(':','_')}";
                        // The three values are stored under the test distributor's ID and then
                        // written back to the job through SetDistributorMetadata.
                        PropertyStorage destinationConfig = runtimeJob.GetDistributorMetadata();
                        destinationConfig.SetStorageBagValue(TestDistributor.DistributorID, "TestFolderName", testFolderName);
                        destinationConfig.SetStorageBagValue(TestDistributor.DistributorID, "StepName", runtimeJob.Name);
                        destinationConfig.SetStorageBagValue(TestDistributor.DistributorID, "OutputFilePath", TestFolder);
                        runtimeJob.SetDistributorMetadata(destinationConfig.GetSaveModel());
                    }
                }

                

                // The audit message and the enqueue happen inside the object context, so the log
                // entry is tied to this job's name; disposing ends the context.
                using (var auditContext = _auditService.SetObjectContext(ObjectCategoryEnum.Job, "Job", jobInfo.Name))
                {
                    _auditService.LogMessage("Job Queued for Execution by User");
                    _pendingJobQueue.EnqueueJobInfo(jobInfo);
                }
            }
            MudDialog.Close(DialogResult.Ok(new CompleteEventArgs(){Success=true}));
        }
        catch (Exception ex)
        {
            // On any failure the dialog stays open so the user can correct the input.
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnItemDoubleClickHandler(TreeViewItemDoubleClickEventArgs args)
    {
        try
        {
            var selectedNode = args.Item as NavigationViewModel;
            // Double-clicks on anything other than a navigation node are ignored.
            if (selectedNode == null)
            {
                return;
            }

            await LoadItems(new List<string>() { selectedNode.Id });
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task MoveSelection()
    {
        try
        {
            var selection = TreeSelection.OfType<NavigationViewModel>().ToList();

            await LoadItems(selection.Select(x=>x.Id).ToList());
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task OnDrop(TreeViewDropEventArgs arg)
    {
        try
        {

            // Only drops onto the runtime job tree are handled; drops elsewhere do nothing.
            if (arg.DestinationTreeView != RuntimeJobTreeRef)
            {
                return;
            }

            var selection = TreeSelection.OfType<NavigationViewModel>().ToList();
            var draggedNode = arg.Item as NavigationViewModel;

            // Dragging a node that is part of the selection loads the whole selection; dragging
            // any other node loads just that node.
            if (!selection.Contains(draggedNode))
            {
                selection = new List<NavigationViewModel>() { draggedNode };
            }

            await LoadItems(selection.Select(x => x.Id).ToList());
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task LoadItems(List<string> idList)
    {
        try
        {
            // The loading flag is set and rendered before the background work so the preview shows
            // its busy state.
            IsLoadingPreview = true;
            StateHasChanged();

            await Task.Run(async () =>
            {
                // Each id can match several jobs, sorted by name within that id and concatenated
                // in id order; duplicates are kept.
                var jobs = idList.SelectMany(x=>JobDatabaseServiceRw.GetJobsByIdNameOrPath(x).OrderBy(b=>b.Name).Cast<JobModelRw>()).ToList();
                // Works on a copy and swaps in a new list at the end, so existing entries are kept
                // and new ones appended.
                List<TreeViewModel> runtimeTreeHierarchy=RuntimeJobTree.ToList();
                foreach (var t in jobs)
                {
                    // Each job expands into its list of runtime jobs, which become the selectable
                    // children of its tree entry.
                    List<RuntimeJobV5> paramOverridesMap = await _runtimeJobCreatorFactory
                    .CreateInstance()
                    .CreateRuntimeJobs(
                        t, null, false, false);
                    runtimeTreeHierarchy.Add(new TreeJobViewModel(t, paramOverridesMap));
                }
                RuntimeJobTree = runtimeTreeHierarchy.ToList();

                // Every top-level job entry is shown expanded.
                RuntimeTreeExpandedItems = RuntimeJobTree.ToList();
            });
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
        finally
        {
            // Runs on success and failure, so the busy state always clears.
            IsLoadingPreview = false;
            StateHasChanged();
        }
    }

}
