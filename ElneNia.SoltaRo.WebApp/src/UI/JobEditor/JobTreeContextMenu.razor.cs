/*
 * Renders two Telerik context menus over the job tree and a hidden .zip file picker. It builds
 * their item lists and turns each clicked item's command name into calls on the editing, job
 * database, clipboard, dialog and notification services. One menu, fed by NoNodeMenuItems, serves
 * the tree background and is rebuilt whenever the cut or copy list is assigned. The other, fed by
 * JobTreeMenuItems, is rebuilt by ShowTreeContextMenu on each right-click on a node, which also
 * records ActiveItem. Clicks pass through TreeContextMenuClickHandler, which picks the target
 * items and parent id, then to HandleCommand; cut and copy only record items, and a later paste
 * moves or copies them under the parent. Import stores ImportParentId and opens the picker, and
 * OnInputFileChange then uploads the chosen archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.Utils.Static.Logging;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor;

/// <summary>
/// Markup is built in code by BuildRenderTree. ShowTreeContextMenu and HandleCommand are public so
/// a hosting tree can open the menu or run a command itself.
/// </summary>
public class JobTreeContextMenu : ComponentBase
{
    /// <summary>
    /// Invoked with "monitor" after the run dialog closes without being canceled. When it is null,
    /// nothing navigates.
    /// </summary>
    [Parameter] public Func<string, Task> DoNavigate { get; set; }

    /// <summary>
    /// Only NavigationViewModel entries are counted, so other objects in the selection are ignored.
    /// Exactly one such entry enables single-target items such as Rename and Copy Path.
    /// </summary>
    [Parameter] public IEnumerable<object> TreeSelection { get; set; } = new List<object>();
    /// <summary>
    /// Decides which edit service OnParametersSet picks, and whether New Job, Export, Import and
    /// Send To appear on the background menu.
    /// </summary>
    [Parameter] public JobTypeEnum JobType { get; set; } = JobTypeEnum.Job;

    /// <summary>
    /// Node under the pointer at the last right-click, or null for the background. Rename acts on
    /// it, and a node-menu click with it null does nothing. HandleCommand resets it to null after a
    /// command that completes.
    /// </summary>
    public NavigationViewModel ActiveItem { get; set; }

    /// <summary>
    /// Captured during rendering, so it is null until the first render has run.
    /// </summary>
    public TelerikContextMenu<ContextMenuItem> TreeContextMenu { get; set; }
    /// <summary>
    /// Replaced on every ShowTreeContextMenu call.
    /// </summary>
    public List<ContextMenuItem> JobTreeMenuItems { get; set; }
    
    /// <summary>
    /// Replaced by RebuildRootContextMenu.
    /// </summary>
    public List<ContextMenuItem> NoNodeMenuItems { get; set; }

    [Inject] private IUserSession _userSession { get; set; }
    [Inject] private IJSRuntime _jsRuntime { get; set; }
    [Inject] private IDialogService _dialogService { get; set; }
    [Inject] private ILogger<JobTreeContextMenu> _logger { get; set; }
    [Inject] private IDebugSettingsService _debugSettings { get; set; }
    [Inject] private IRuntimeJobCreatorFactory _runtimeJobCreatorFactory { get; set; }
    [Inject] private IJobInfoFactory _jobInfoFactory { get; set; }
    [Inject] private ClipboardService _clipboardService { get; set; }

    /// <summary>
    /// OnParametersSet copies one of these two into _userEditService. Rename always goes through
    /// _userEditJobService, whatever JobType is.
    /// </summary>
    [Inject] private IUserEditContributionProjectService _userEditContributionProjectService { get; set; }
    [Inject] private IUserEditJobService _userEditJobService { get; set; }

    [Inject] private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }

    /// <summary>
    /// Used directly for export, import, send-to and the QA commands, not through _userEditService.
    /// </summary>
    [Inject] private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }

    [Inject] private IUserNotifyService _notificationService { get; set; }
    
    /// <summary>
    /// Command names carried by each ContextMenuItem and matched in HandleCommand. kSendTo is also
    /// a prefix: its submenu entries are named kSendTo, an underscore, then a workspace id.
    /// </summary>
    public const string kOpen = "Open";
    public const string kCut = "cut";
    public const string kCopy = "copy";
    public const string kPaste = "paste";
    public const string kNewJob = "newJob";
    public const string kNewFolder = "newFolder";
    public const string kRename = "rename";
    public const string kDelete = "delete";
    public const string kNewTest = "newTest";
    public const string kReload = "reload";
    public const string kSave = "save";
    public const string kSaveAs = "saveAs";
    public const string kClose = "close";
    public const string kCloseOthers = "closeOthers";
    public const string kCloseAll = "closeAll";
    public const string kJobPath = "copyJobPath";
    public const string kRun = "runJob";
    public const string kCopyId = "copyId";
    public const string kExport = "export";
    public const string kImport = "import";
    public const string kSendTo = "sendTo";
    /// <summary>
    /// Hidden InputFile captured during rendering; the import command clicks its element through JS
    /// interop.
    /// </summary>
    private InputFile _filePicker;
    /// <summary>
    /// Parent folder id for the pending import, set before the picker opens and reset to null once
    /// OnInputFileChange finishes. A null value means the background menu was used.
    /// </summary>
    public string ImportParentId;

    /// <summary>
    /// Targets marked by Cut, or null when nothing is pending. HandleCommand keeps cut and copy
    /// exclusive, so at most one of the two lists is set.
    /// </summary>
    private List<NavigationViewModel> _cutItem;

    /// <summary>
    /// The setter rebuilds the background menu so Paste appears or disappears. Assigning _cutItem
    /// directly would leave that menu stale.
    /// </summary>
    public List<NavigationViewModel> CutItem
    {
        get => _cutItem;
        set
        {
            _cutItem = value;
            RebuildRootContextMenu();
        }
    }

    /// <summary>
    /// Targets marked by Copy, or null when nothing is pending.
    /// </summary>
    private List<NavigationViewModel> _copyItem;

    /// <summary>
    /// Like CutItem, setting this rebuilds the background menu.
    /// </summary>
    public List<NavigationViewModel> CopyItem
    {
        get => _copyItem;
        set
        {
            _copyItem = value;
            RebuildRootContextMenu();
        }
    }

    /// <summary>
    /// Edit service chosen in OnParametersSet; null before the first parameter set.
    /// </summary>
    private IBaseUserEditJobService _userEditService;

    public TelerikContextMenu<ContextMenuItem> TreeContextMenuNoNode { get; set; }

    /// <summary>
    /// Sequence numbers 0 to 18 stay fixed per position, as render diffing requires. Each menu
    /// opens on elements matching its Selector class. Data is passed as a list reference, so a
    /// rebuilt list reaches a menu only after a re-render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(0);
        builder.AddComponentParameter(1, "Class", "k-context-menu");
        builder.AddComponentParameter(2, "Selector", ".navigation-tree-selector");
        builder.AddComponentParameter(3, "Data", NoNodeMenuItems);
        // The background menu passes rootNode true, so the click handler uses a null parent id and
        // does not require ActiveItem.
        builder.AddComponentParameter(4, "OnClick",
            EventCallback.Factory.Create<ContextMenuItem>(this, item => TreeContextMenuClickHandler(item, true)));
        builder.AddComponentReferenceCapture(5, value => TreeContextMenuNoNode = (TelerikContextMenu<ContextMenuItem>)value);
        builder.CloseComponent();

        builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(6);
        builder.AddComponentParameter(7, "Class", "k-context-menu");
        builder.AddComponentParameter(8, "Selector", ".nodes-tree-selector");
        builder.AddComponentParameter(9, "Data", JobTreeMenuItems);
        // Node clicks pass rootNode false; the handler then requires ActiveItem and uses its id as
        // the parent.
        builder.AddComponentParameter(10, "OnClick",
            EventCallback.Factory.Create<ContextMenuItem>(this, item => TreeContextMenuClickHandler(item, false)));
        builder.AddComponentReferenceCapture(11, value => TreeContextMenu = (TelerikContextMenu<ContextMenuItem>)value);
        builder.CloseComponent();

        builder.OpenComponent<InputFile>(12);
        builder.AddComponentParameter(13, "id", "filePicker");
        builder.AddComponentParameter(14, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputFileChange));
        // Accepts a single .zip file and stays hidden; only the import command opens it.
        builder.AddComponentParameter(15, "accept", ".zip");
        builder.AddComponentParameter(16, "single", true);
        builder.AddComponentParameter(17, "hidden", true);
        builder.AddComponentReferenceCapture(18, value => _filePicker = (InputFile)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the background list before the first render so its menu has data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        RebuildRootContextMenu();
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Runs on every parameter update, so a change of JobType also switches the edit service. Every
    /// type except DataCollection uses the job service.
    /// </summary>
    protected override void OnParametersSet()
    {
        _userEditService = JobType != JobTypeEnum.DataCollection ? _userEditJobService : _userEditContributionProjectService;
        base.OnParametersSet();
    }

    /// <summary>
    /// Builds the background menu. New Folder is always present. For JobType Job it adds New Job, a
    /// divider, Export, Import and Send To. A pending cut or copy adds a divider and Paste. For
    /// example, a DataCollection tree with nothing cut yields only New Folder. The method only
    /// replaces the list; the menu shows it after the next render.
    /// </summary>
    public void RebuildRootContextMenu()
    {
        List<ContextMenuItem> menuItems = new List<ContextMenuItem>();
        menuItems.Add(new ContextMenuItem(kNewFolder, "New Folder...", "fa-folder"));
        if (JobType == JobTypeEnum.Job)
        {
            menuItems.Add(new ContextMenuItem(kNewJob, "New Job...", "fa-memo"));
            menuItems.Add(new ContextMenuItem(true));
            menuItems.Add(new ContextMenuItem(kExport, "Export", "fa-file-export"));
            menuItems.Add(new ContextMenuItem(kImport, "Import...", "fa-file-import"));
            AddSendToMenuItem(menuItems);
        }

        if (CutItem != null || CopyItem != null)
        {
            menuItems.Add(new ContextMenuItem(true));
            menuItems.Add(new ContextMenuItem(kPaste, "Paste", "fa-paste"));
        }

        NoNodeMenuItems = menuItems;
    }

    /// <summary>
    /// Builds the node menu for the clicked item and opens it at the pointer. It then hides the
    /// background menu so that only one menu shows. Errors are shown as notifications and are not
    /// rethrown.
    /// </summary>
    public async Task ShowTreeContextMenu(MouseEventArgs e, NavigationViewModel clickedItem)
    {
        try
        {
            ActiveItem = clickedItem;

            // True only when exactly one node is selected, and it gates the single-target items.
            // For example, with three nodes selected, a folder's menu omits New Folder, Paste,
            // Rename and Copy Path.
            var multiSelect = TreeSelection.OfType<NavigationViewModel>().Count() == 1;
            
            var menuItems = new List<ContextMenuItem>();
            // A null item gets the same items as RebuildRootContextMenu. This block duplicates
            // that method, so a change to one does not carry over to the other.
            if (ActiveItem == null)
            {
                menuItems.Add(new ContextMenuItem(kNewFolder, "New Folder...", "fa-folder"));
                if (JobType == JobTypeEnum.Job)
                {
                    menuItems.Add(new ContextMenuItem(kNewJob, "New Job...", "fa-memo"));
                    menuItems.Add(new ContextMenuItem(true));
                    menuItems.Add(new ContextMenuItem(kExport, "Export", "fa-file-export"));
                    menuItems.Add(new ContextMenuItem(kImport, "Import...", "fa-file-import"));
                    AddSendToMenuItem(menuItems);
                }

                if (CutItem != null || CopyItem != null)
                {
                    menuItems.Add(new ContextMenuItem(true));
                    menuItems.Add(new ContextMenuItem(kPaste, "Paste", "fa-paste"));
                }
            }
            else
            {
                // A folder with a single selection gets the create items at the top; New Job
                // appears only for JobType Job.
                if (ActiveItem.Type == DatabaseModelTypeEnumRw.Folder)
                {
                    if (multiSelect)
                    {
                        menuItems.Add(new ContextMenuItem(kNewFolder, "New Folder...", "fa-folder"));

                        if (JobType == JobTypeEnum.Job)
                        {
                            menuItems.Add(new ContextMenuItem(kNewJob, "New Job...", "fa-memo"));
                        }

                        menuItems.Add(new ContextMenuItem(true));
                    }
                }

                // Only jobs get Edit, which sends kOpen.
                if (ActiveItem.Type == DatabaseModelTypeEnumRw.Job)
                {
                    menuItems.Add(new ContextMenuItem(kOpen, "Edit", "fa-pencil"));
                    menuItems.Add(new ContextMenuItem(true));
                }

                // Run, Cut, Copy, Delete, Export and Import appear for every node, whatever the
                // selection size.
                menuItems.Add(new ContextMenuItem(kRun, "Run", "fa-play"));
                menuItems.Add(new ContextMenuItem(true));
                menuItems.Add(new ContextMenuItem(kCut, "Cut", "fa-scissors"));
                menuItems.Add(new ContextMenuItem(kCopy, "Copy", "fa-copy"));

                // Paste onto a node is offered only on a folder with a single selection and a
                // pending cut or copy. The folder's id becomes the target parent.
                if (ActiveItem.Type == DatabaseModelTypeEnumRw.Folder)
                {
                    if (((CutItem != null || CopyItem != null)))
                    {
                        if (multiSelect)
                        {
                            menuItems.Add(new ContextMenuItem(kPaste, "Paste", "fa-paste"));
                        }
                    }
                }

                menuItems.Add(new ContextMenuItem(true));
                
                if (multiSelect)
                {
                    menuItems.Add(new ContextMenuItem(kRename, "Rename...", "fa-input-text"));
                }

                menuItems.Add(new ContextMenuItem(kDelete, "Delete", "fa-trash"));
                
                if (multiSelect)
                {
                    menuItems.Add(new ContextMenuItem(true));
                    menuItems.Add(new ContextMenuItem(kJobPath, "Copy Path", "fa-clipboard"));
                    // Copy Job Id exists only in QA mode.
                    if (_debugSettings.IsQAMode)
                    {
                        menuItems.Add(new ContextMenuItem(kCopyId, "Copy Job Id", "fa-clipboard"));
                    }
                }

                menuItems.Add(new ContextMenuItem(true));
                menuItems.Add(new ContextMenuItem(kExport, "Export", "fa-file-export"));
                menuItems.Add(new ContextMenuItem(kImport, "Import...", "fa-file-import"));

                AddSendToMenuItem(menuItems);

                // QA mode adds a Testing submenu. HandleCommand matches its entries by their
                // literal names.
                if (_debugSettings.IsQAMode)
                {
                    ContextMenuItem testing = new ContextMenuItem(kJobPath, "Testing", "fa-vial")
                    {
                        Items = new List<ContextMenuItem>()
                        {
                            new ContextMenuItem("QA_ENABLE_FOR_CI", "Enable for CI", ""),
                            new ContextMenuItem("QA_DISABLE_FOR_CI", "Disable for CI", ""),
                            new ContextMenuItem(true),
                            new ContextMenuItem("QA_RESAVE_SALL", "Update and Save", ""),
                        }
                    };
                    menuItems.Add(testing);
                }
            }

            // The list is assigned, and a re-render pushes it into the menu's Data. Refresh then
            // redraws the menu before it opens at the click's client coordinates.
            JobTreeMenuItems = menuItems;
            
            await InvokeAsync(StateHasChanged);
            TreeContextMenu.Refresh();
            await TreeContextMenu.ShowAsync(e.ClientX, e.ClientY);
            await TreeContextMenuNoNode.HideAsync();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Resolves the targets: the tree selection, unless ActiveItem is not part of it, in which case
    /// only ActiveItem. For example, with A and B selected, a right-click on C acts on C alone,
    /// while a right-click on A acts on A and B. The parent id is null for the background menu and
    /// ActiveItem.Id for a node.
    /// </summary>
    private async Task TreeContextMenuClickHandler(ContextMenuItem itm, bool rootNode = false)
    {
        await TreeContextMenu.HideAsync();
        if (!rootNode && ActiveItem == null)
        {
            return;
        }

        List<NavigationViewModel> selItems = TreeSelection.OfType<NavigationViewModel>().ToList();
        if (!(selItems.Contains(ActiveItem)) && (ActiveItem != null))
        {
            selItems = new List<NavigationViewModel>() {ActiveItem};
        }

        string parentId = rootNode ? null : ActiveItem.Id;
        
        await HandleCommand(itm.CommandName, selItems, parentId);
    }

    /// <summary>
    /// Dispatches on the exact command name; Send To is the only command matched by prefix. Each
    /// command runs inside a logging scope named after it. Exceptions from any branch are caught
    /// and shown as a notification. An early return after a declined confirmation skips the
    /// ActiveItem reset at the end.
    /// </summary>
    public async Task HandleCommand(string commandName, List<NavigationViewModel> selectedItems, string parentId)
    {
        try
        {
            using IDisposable scope = _logger.CreateUserActionScope($"JobTree.ContextMenu.{commandName}");
            if (commandName == kNewJob)
            {
                await _userEditService.Create(DatabaseModelTypeEnumRw.Job, parentId);
            }
            else if (commandName == kNewFolder)
            {
                await _userEditService.Create(DatabaseModelTypeEnumRw.Folder, parentId);
            }
            else if (commandName == kRename)
            {
                // Uses ActiveItem, not selectedItems. Items that are neither folders nor jobs are
                // ignored.
                if (ActiveItem.Type == DatabaseModelTypeEnumRw.Folder)
                {
                    await _userEditJobService.RenameFolder(ActiveItem.Name, ActiveItem.Id);
                }
                else if (ActiveItem.Type == DatabaseModelTypeEnumRw.Job)
                {
                    await _userEditJobService.RenameJob(ActiveItem.Name, ActiveItem.Id);
                }
            }
            else if (commandName == kDelete)
            {
                // The confirmation wording depends on the count. An empty list skips both prompts
                // and deletes nothing.
                if (selectedItems.Count == 1)
                {
                    bool confirmed =
                        await _notificationService.ShowConfirm("Delete",
                            $"Are you sure you want to delete the campaign '{(selectedItems.First()).Name}' and any data collected?");
                    if (!confirmed)
                    {
                        return;
                    }
                }

                if (selectedItems.Count > 1)
                {
                    bool confirmed =
                        await _notificationService.ShowConfirm("Delete",
                            $"Are you sure you want to delete these {selectedItems.Count} campaigns and any data collected?");
                    if (!confirmed)
                    {
                        return;
                    }
                }

                // Items are deleted one at a time in selection order. If one delete throws, the
                // loop stops, and the deletions before it stay done.
                foreach (NavigationViewModel itm in selectedItems)
                {
                    await _userEditService.Delete(itm.Name, itm.Id);
                }
            }
            else if (commandName == kOpen)
            {
                foreach (NavigationViewModel itm in selectedItems)
                {
                    await _userEditService.OpenJob(itm.Id);
                }
            }
            else if (commandName == kCut)
            {
                // Only records the targets; storage is untouched until Paste. Setting one list and
                // clearing the other keeps at most one pending.
                CutItem = selectedItems;
                CopyItem = null;
            }
            else if (commandName == kCopy)
            {
                CutItem = null;
                CopyItem = selectedItems;
            }
            else if (commandName == kPaste)
            {
                // Cut items are moved with the copy flag false, and copied items with it true; cut
                // is checked first. Both lists are cleared afterwards, so a copy can be pasted
                // only once.
                if (CutItem != null)
                {
                    foreach (NavigationViewModel itm in CutItem)
                    {
                        await _userEditService.Move(itm.Id, parentId, false);
                    }
                }
                else if (CopyItem != null)
                {
                    foreach (NavigationViewModel itm in CopyItem)
                    {
                        await _userEditService.Move(itm.Id, parentId, true);
                    }
                }

                CutItem = null;
                CopyItem = null;
            }
            else if (commandName == kJobPath)
            {
                // Only the first target is used; the menu offers this item only for a single
                // selection.
                NavigationViewModel item = selectedItems.FirstOrDefault();
                if (item != null)
                {
                    await _clipboardService.WriteTextAsync(item.Path);
                }
            }
            else if (commandName == kCopyId)
            {
                NavigationViewModel item = selectedItems.FirstOrDefault();
                if (item != null)
                {
                    await _clipboardService.WriteTextAsync(item.Id);
                }
            }
            else if (commandName == kRun)
            {
                // Opens the run dialog with the target ids preselected.
                if (selectedItems != null)
                {
                    await ShowRunJobsScreen(selectedItems);
                }
            }
            else if (commandName == kExport)
            {
                // zero prepopulated to export all top level since the undfined list exports as entire heiararchy.
                List<string> idList = selectedItems.Count == 0
                    ? JobDatabaseServiceRw.GetNavigationHierarchy().Select(x => x.Id).ToList()
                    : selectedItems.Select(item => item.Id).ToList();
                // The archive is built in memory and handed to FileExporter under a fixed file
                // name.
                byte[] file = await JobDatabaseServiceRw.GetJobsExportZip(idList);
                FileExporter.Save(_jsRuntime, file, "application/zip", "SoltaRo_Jobs_Export.zip");
            }
            else if (commandName == kImport)
            {
                ImportParentId = parentId;
                // The hidden file picker is clicked through JS interop (soltaro.js); the upload is
                // handled in OnInputFileChange, which reads ImportParentId, so it has to be stored
                // before this call.
                await _jsRuntime.InvokeVoidAsync("clickElement", _filePicker.Element);
            }
            else if (commandName.StartsWith(kSendTo))
            {
                // For example, "sendTo_ws2" splits into "sendTo" and "ws2". The bare "sendTo"
                // parent item yields one part, and the resulting error is shown as a notification.
                var unPrefixed = commandName.Split("_");
                if (unPrefixed.Length == 1)
                {
                    throw new Exception("Must select an environment to send to!");
                }

                string workspaceId = unPrefixed[1];
                
                // As with export, an empty selection sends every id returned by
                // GetNavigationHierarchy.
                List<string> idList = selectedItems.Count == 0
                    ? JobDatabaseServiceRw.GetNavigationHierarchy().Select(x => x.Id).ToList()
                    : selectedItems.Select(item => item.Id).ToList();
                await JobDatabaseServiceRw.SendJobsToWorkspace(idList, workspaceId);
            }
            else if (commandName == "QA_ENABLE_FOR_CI" || commandName == "QA_DISABLE_FOR_CI")
            {
                // One confirmation covers every target.
                if (!(await _notificationService.ShowConfirm("Toggle", "Are you sure you want to toggle this setting?")))
                {
                    return;
                }

                bool enable = commandName == "QA_ENABLE_FOR_CI";
                foreach (NavigationViewModel selectedItem in selectedItems)
                {
                    // Each target id may resolve to several jobs. Each job is closed in the
                    // editor, its RunOnCIServer flag is set, and the job is saved.
                    List<IProjectModelRw> models = JobDatabaseServiceRw.GetJobsByIdNameOrPath(selectedItem.Id);
                    foreach (IProjectModelRw jobModel in models)
                    {
                        await _userEditService.CloseJob(jobModel.Id);
                        JobTestMetadata meta = jobModel.GetMetadata<JobTestMetadata>();
                        meta.RunOnCIServer = enable;
                        JobDatabaseServiceRw.SaveJob(jobModel);
                    }
                }
            }
            else if (commandName == "QA_RESAVE_SALL")
            {
                if (
                    !(await _notificationService.ShowConfirm("Open and Save", "Are you sure? This could take a while...")))
                {
                    return;
                }

                await _notificationService.ShowAlert("Open and Save", "Ok, but hands off the mouse!");

                // Each resolved job is opened, left for 200 ms, saved and closed, one after
                // another. The alerts before and after bracket the whole run.
                foreach (NavigationViewModel job in selectedItems)
                {
                    List<IProjectModelRw> models = JobDatabaseServiceRw.GetJobsByIdNameOrPath(job.Id);
                    foreach (IProjectModelRw projectModelRw in models)
                    {
                        JobEditItem data = await _userEditService.OpenJob(projectModelRw.Id);
                        await Task.Delay(200);
                        _userEditService.SaveJob(data);
                        await _userEditService.CloseJob(data);
                    }
                }

                await _notificationService.ShowAlert("Open and Save", "All done.");
            }

            // Reached only when no branch returned early.
            ActiveItem = null;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }


    /// <summary>
    /// Passes the ids to RunJobsDialog as InitialSelectedItems. Any result that is not canceled
    /// navigates to "monitor". DoNavigate's task is not awaited, so its outcome is not observed
    /// here.
    /// </summary>
    private async Task ShowRunJobsScreen(List<NavigationViewModel> navigationViewModel)
    {
        try
        {
            // Clicking the backdrop or pressing Escape closes the dialog as canceled, so no
            // navigation follows.
            var options = new DialogOptions {FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true};
            var parameters = new DialogParameters();

            parameters.Add("InitialSelectedItems", navigationViewModel.Select(x => x.Id).ToList());

            DialogResult result = await _dialogService.Show<RunJobsDialog>("Run Jobs", parameters, options).Result;
            if (!result.Canceled)
            {
                DoNavigate?.Invoke("monitor");
            }
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Adds a Send To submenu listing every workspace of the user except the current one. With
    /// exactly one workspace nothing is added. With three, the submenu holds the other two, each
    /// named kSendTo, an underscore and the workspace id.
    /// </summary>
    private void AddSendToMenuItem(List<ContextMenuItem> menuItems)
    {
        List<WorkspaceSettings> workspaces = _userSession.GetUserWorkspaces();
        if (workspaces.Count == 1)
        {
            return;
        }

        List<ContextMenuItem> subMenuItems = new List<ContextMenuItem>();
        foreach (WorkspaceSettings workspace in workspaces)
        {
            if (workspace.Id == _userSession.GetWorkspaceId())
            {
                continue;
            }
            subMenuItems.Add(new ContextMenuItem($"{kSendTo}_{workspace.Id}", workspace.Name, "fa-database"));
        }

        ContextMenuItem menuItem = new ContextMenuItem(kSendTo, "Send To...", "fa-server")
        {
            Items = subMenuItems,
        };
        
        menuItems.Add(menuItem);
    }

    /// <summary>
    /// Imports the picked archive under ImportParentId, first without overwriting. A collision
    /// exception carries the counts and the parsed model, so after confirmation that model is
    /// imported with overwrite without reading the file again.
    /// </summary>
    private async Task OnInputFileChange(InputFileChangeEventArgs e)
    {
        try
        {
            // Passing long.MaxValue removes the InputFile size cap for this read. The stream is
            // disposed when the try block exits.
            await using Stream fs = e.File.OpenReadStream(maxAllowedSize: long.MaxValue);
            await JobDatabaseServiceRw.ImportJobsZip(fs, ImportParentId, false);
        }
        catch (ImportCollisionException ex)
        {
            bool confirmed =
                await _notificationService.ShowConfirm("Import",
                    $"{ex.CollisionJobs} jobs and {ex.CollisionFolders} folders will be overwritten on import at this location. Continue?");
            if (confirmed)
            {
                // Only the confirmed path overwrites; declining leaves the existing jobs and
                // folders unchanged.
                await JobDatabaseServiceRw.ImportMigrationModel(ex.ImportMigrationModel, ImportParentId, true);
            }
        }
        catch (Exception ex)
        {
            // Any other import failure is written to the console and shown to the user.
            Console.WriteLine(ex.Message);
            _notificationService.ShowError(ex);
        }

        // Cleared after the import or the declined overwrite, so a later background import cannot
        // reuse a stale parent.
        ImportParentId = null;
    }
}
