/*
 * Builds the right-click menu for job editor tabs and sends a chosen entry to the job editing
 * service, the job database or the clipboard. ShowTabContextMenu stores the clicked tab's item in
 * ActiveItem and opens the menu at the mouse position. TabContextMenuClickHandler later reads that
 * item, runs the matching command and clears it, so the two calls share ActiveItem and must run in
 * that order. Exceptions in either step are shown through the notification service instead of
 * leaving the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor;

public partial class JobTabContextMenu : ComponentBase
{

    /// <summary>
    /// The click handler compares ContextMenuItem.CommandName against these names to pick the
    /// action.
    /// </summary>
    private const String kOpen = "Open";
    private const String kCut = "cut";
    private const String kCopy = "copy";
    private const String kPaste = "paste";
    private const String kNewJob = "newJob";
    private const String kNewFolder = "newFolder";
    private const String kRename = "rename";
    private const String kDelete = "delete";
    private const String kNewTest = "newTest";
    private const String kReload = "reload";
    private const String kSave = "save";
    private const String kSaveAs = "saveAs";
    private const String kSaveAll = "saveAll";
    private const String kClose = "close";
    private const String kCloseOthers = "closeOthers";
    private const String kCloseAll = "closeAll";
    private const String kJobPath = "copyJobPath";

    [Inject]
    private ILogger<JobTreeContextMenu> _logger { get; set; } = null!;

    [Inject]
    private ClipboardService _clipboardService { get; set; } = null!;

    [Inject]
    private IUserEditJobService _userEditJobService { get; set; } = null!;
    [Inject]

    private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; } = null!;
    [Inject]

    private IUserNotifyService _notificationService { get; set; } = null!;

    public JobTabContextMenu()
    { }

    /// <summary>
    /// Must be assigned before ShowTabContextMenu or the click handler runs, because both call it
    /// without a null check.
    /// </summary>
    public Telerik.Blazor.Components.TelerikContextMenu<ContextMenuItem> TabContextMenu { get; set; } = null!;

    public List<ContextMenuItem> JobTabMenuItems { get; set; } = null!;

    public JobEditItem? ActiveItem { get; set; }

    protected override void OnInitialized()
    {
        try
        {
            // Menu entries in display order; each entry built from a command constant here has a
            // matching branch in TabContextMenuClickHandler.
            JobTabMenuItems = new List<ContextMenuItem>()
            {
                new ContextMenuItem(kReload, "Discard Changes", "fa-trash-undo"),
                new ContextMenuItem(true),
                new ContextMenuItem(kSave, "Save", "fa-floppy-disk"),
                new ContextMenuItem(kSaveAs, "Save As...", "fa-floppy-disk-pen"),
                new ContextMenuItem(kSaveAll, "Save All", "fa-floppy-disks"),
                new ContextMenuItem(kRename, "Rename...", "fa-input-text"),
                new ContextMenuItem(true),
                new ContextMenuItem(kClose, "Close", "fa-times"),
                new ContextMenuItem(kCloseOthers, "Close Others", "fa-copy"),
                new ContextMenuItem(kCloseAll, "Close All", "fa-copy"),
                new ContextMenuItem(true),
                new ContextMenuItem(kJobPath, "Copy Job Path", "fa-clipboard"),
            };

            base.OnInitialized();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public async Task ShowTabContextMenu(MouseEventArgs e, JobEditItem clickedItem)
    {
        try
        {
            ActiveItem = clickedItem;

            // A null item leaves the menu closed, so the menu does not open without a target item.
            if (ActiveItem is null)
            {
                return;
            }

            // ClientX and ClientY are the viewport coordinates of the click, so the menu opens at
            // the pointer.
            await TabContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task TabContextMenuClickHandler(ContextMenuItem itm)
    {
        try
        {
            // Hiding comes first so the menu closes even when ActiveItem is null or the command
            // throws.
            await TabContextMenu.HideAsync();

            if (ActiveItem is null)
                return;

            // The logging scope is tagged with the command name and disposed when the try block
            // exits.
            using var scope = this._logger.CreateUserActionScope($"JobTree.ContextMenu.{itm.CommandName}");

            // A command name that matches no branch runs nothing and only clears ActiveItem.
            if (itm.CommandName == kReload)
            {
                await _userEditJobService.Reload(ActiveItem);
            }
            else if (itm.CommandName == kSave)
            {
                _userEditJobService.SaveJob(ActiveItem);
            }
            else if (itm.CommandName == kSaveAs)
            {
                await _userEditJobService.SaveJobAs(ActiveItem);
            }
            else if (itm.CommandName == kSaveAll)
            {
                _userEditJobService.SaveJobAll();
            }
            else if (itm.CommandName == kRename)
            {
                await _userEditJobService.RenameJob(ActiveItem.Name, ActiveItem.Id);
            }
            else if (itm.CommandName == kClose)
            {
                await _userEditJobService.CloseJob(ActiveItem);
            }
            else if(itm.CommandName == kCloseOthers)
            {
                await _userEditJobService.CloseAllExcept(ActiveItem);
            }
            else if (itm.CommandName == kCloseAll)
            {
                await _userEditJobService.CloseAll(false);
            }
            else if (itm.CommandName == kJobPath)
            {
                // The job's PathId is copied only when the lookup returns a JobModelRw whose
                // PathId is set; any other result leaves the clipboard unchanged.
                var job = this.JobDatabaseServiceRw.GetJob(ActiveItem.Id);
                if (job is JobModelRw jrw && jrw.PathId is not null)
                {
                    await _clipboardService.WriteTextAsync(jrw.PathId);
                }
            }


            // Clearing the item stops a later click from acting on this tab. If a command throws,
            // this line is skipped and the item stays until the next ShowTabContextMenu overwrites
            // it.
            ActiveItem = null;
        }
        catch (Exception ex)
        {
            // Failures are reported to the user and not rethrown to the event caller.
            _notificationService.ShowError(ex);
        }
    }

}
