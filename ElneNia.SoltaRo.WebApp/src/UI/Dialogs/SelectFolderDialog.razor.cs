/*
 * Backs a folder-picker dialog that shows each report provider as a root node of a tree and loads
 * child entries when a node expands. The selected nodes are kept in one shared field, which
 * decides whether Enter may close the dialog, and OK returns their report folders as the dialog
 * result. A right-click records the clicked entry in ContextClickedItem. The create, rename and
 * delete menu actions then find that entry's provider by instance ID and check its file-management
 * capabilities. They call the provider, then call LoadItems(true) on the affected node and rebind
 * the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs;

public partial class SelectFolderDialog
{
    [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
    [Inject] private ISourceReportService _sourceReportService { get; set; } = null!;
    
    /// <summary>
    /// Filled once in OnInitialized after provider-type filtering; the folder actions search this
    /// list by instance ID, so an entry whose provider is not in it gets no action.
    /// </summary>
    private List<IReportProvider> _providers = [];
    
    public IEnumerable<FlatFileEntry> SelectedItems { get; set; } = [];
    /// <summary>
    /// Backing field for SelectedTreeNodes, read directly by AllowSelection and OnOK.
    /// </summary>
    private IEnumerable<object> _selectedTreeNodes;
    public IEnumerable<object> ExpandedItems { get; set; } = new List<object>();
    public List<FlatFileEntry> Files { get; set; } = new();

    [Inject] private IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost { get; set; }
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    [Parameter]
    public bool AllowMultiSelect { get; set; }

    [Parameter]
    public List<ReportSourceFileType> FileFilters { get; set; }

    [Parameter]
    public List<string> ProviderFilters { get; set; }
    
    /// <summary>
    /// Payload handed to the caller through DialogResult.Ok; OnCancel closes the dialog without
    /// one.
    /// </summary>
    public class FolderSelectedEventArgs
    {
        public bool                 Success { get; set; }
        public List<ReportFolder>   Folders { get; set; }
    }
    
    public List<FlatFileEntry>      HierarchicalData  { get; set; }
    public TelerikContextMenu<ContextMenuItem> TreeContextMenuRef { get; set; }
    private TelerikTreeView _providerTreeRef;
    public List<ContextMenuItem> TreeMenuItems { get; set; }
    public IEnumerable<object> SelectedTreeNodes
    {
        get => _selectedTreeNodes;
        // The setter starts TreeSelectionChanged on the thread pool without awaiting it, which is
        // why that method re-renders through InvokeAsync.
        set
        {
            _selectedTreeNodes = value;
            Task.Run(async () =>
            {
                await TreeSelectionChanged(value);
            });
        }
    }
    
    /// <summary>
    /// A null or empty selection gives false; otherwise at least one selected entry must be a
    /// folder.
    /// </summary>
    private bool AllowSelection()
    {
        if (_selectedTreeNodes != null && _selectedTreeNodes.Any())
        {
            var folders = _selectedTreeNodes.Select(x => x as FlatFileEntry).Where(x => x.IsFolder).ToList();
            return folders.Any();
        }

        return(false);
    }
    
    private void OnCancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// Every selected node, in selection order, is mapped to its ReportFolder.
    /// </summary>
    private void OnOK()
    {
        var retval = new FolderSelectedEventArgs
        {
            Success = true,
            Folders = _selectedTreeNodes.Select(x => x as FlatFileEntry).Select(x => x.ReportFolder).ToList()
        };
        MudDialog.Close(DialogResult.Ok(retval));
    }

    protected override void OnInitialized()
    {
        try
        {
            TreeMenuItems = new List<ContextMenuItem>
            {
                new("create", "Create Folder...", ""),
                new("rename", "Rename...", ""),
                new("delete", "Delete...", "")
            };

            _providers = _sourceReportService.GetReportProviders(pluginServiceProviderHost, true);

            // An empty filter list keeps every provider; with filters ["X"], only providers whose
            // Settings.ProviderType is "X" remain.
            if (ProviderFilters.Count > 0)
            {
                _providers = _providers.Where(x => ProviderFilters.Contains(x.Settings.ProviderType)).ToList();
            }

            HierarchicalData = _providers.Select(x => new FlatFileEntry(x)).ToList();
            // When the caller has not preset a selection, the first provider root is preselected,
            // or an empty list if no providers remain; assigning through the property also
            // triggers a render.
            if (SelectedTreeNodes == null)
            {
                List<FlatFileEntry>? firstProviderRoot = !HierarchicalData.Any()
                    ? new List<FlatFileEntry>()
                    : new List<FlatFileEntry> { HierarchicalData.FirstOrDefault() };
                SelectedTreeNodes = firstProviderRoot;
            }
        }
        catch (Exception e)
        {
            // Failures are shown to the user instead of thrown, so the dialog still opens with
            // whatever was set before the error.
            _notificationService.ShowError(e);
        }
    }
    
    private async Task LoadChildren(TreeViewExpandEventArgs args)
    {
        try
        {
            // Collapse events are ignored; only expansion loads children.
            if (!args.Expanded)
                return;

            var fileEntry = args.Item as FlatFileEntry;
            if (fileEntry == null)
            {
                return;
            }
            // Passes false, unlike the folder actions, which pass true after changing data;
            // StateHasChanged then redraws with the loaded children.
            await fileEntry.LoadItems(false);
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }
    
    private async Task TreeSelectionChanged(IEnumerable<object> items)
    {
        try
        {
            if (items == null)
            {
                return;
            }

            var entry = items.FirstOrDefault() as FlatFileEntry;
            if (entry == null)
            {
                return;
            }

            // This runs off the renderer's context because the setter uses Task.Run, so
            // InvokeAsync dispatches the render; nothing renders when the first item is not a
            // FlatFileEntry.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }
    
     private void KeyUpHandler(KeyboardEventArgs arg)
    {
        // Enter returns even when no folder is selected, so it never reaches the Escape check.
        if (arg.Key == "Enter")
        {
            if (AllowSelection())
            {
                OnOK();
            }
            return;   
        }

        if (arg.Key == "Escape")
        {
            OnCancel();
        }
    }

    /// <summary>
    /// A null entry, an unknown provider or a provider without FolderCreate makes this do nothing
    /// and show no message.
    /// </summary>
    private async Task CreateFolder(FlatFileEntry selectedTreeItem)
    {
        if (selectedTreeItem != null)
        {
            var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == selectedTreeItem.ReportProviderInstanceId);
            if (reportProvider != null)
            {
                var capabilities = reportProvider.GetFileManagementCapabilities();
                if (capabilities.FolderCreate)
                {
                    
                    var newFolderName = await _notificationService.ShowPrompt("Create Folder", "New folder name:", "New Folder");
                    if (string.IsNullOrEmpty(newFolderName))
                    {
                        return;
                    }

                    // The test uses the runtime's invalid file-name set, while the warning text
                    // comes from the fixed list in GetInvalidPathCharacters.
                    if (Path.GetInvalidFileNameChars().Any(x => newFolderName.Contains(x)))
                    {
                        _notificationService.ShowWarning(
                            "Unable to create folder. Folder name cannot contain the following characters (" +
                            GetInvalidPathCharacters() + ").");
                        return;
                    }
                    
                    await reportProvider.CreateFolder(selectedTreeItem.ReportFolder, newFolderName);
                    // The children are loaded before Rebind so the tree redraws with the new
                    // folder, and the parent is appended to ExpandedItems so that folder is
                    // visible.
                    await selectedTreeItem.LoadItems(true);
                    _providerTreeRef.Rebind();
                    ExpandedItems = ExpandedItems.Append(selectedTreeItem);

                    // The new folder is found by exact name; if none matches, the selection stays
                    // as it was.
                    var item = selectedTreeItem.Folders.FirstOrDefault(x
                        => x.Name == newFolderName);
                    if (item != null)
                    {
                        SelectedTreeNodes = new List<object>()
                        {
                            item
                        };
                    }
                }
            }
        }
    }
    
    private async Task DeleteItem(FlatFileEntry fileEntry)
    {
        // The menu is hidden first so it is not left open while the confirm prompt is showing.
        await TreeContextMenuRef.HideAsync();
        var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == fileEntry.ReportProviderInstanceId);
        if (reportProvider != null)
        {
            var capabilities = reportProvider.GetFileManagementCapabilities();

            // Only folders are deleted here, though the menu enables delete for any non-provider
            // entry; the confirm result must be exactly true.
            if (fileEntry.IsFolder && capabilities.FolderDelete)
            {
                if (await _notificationService.ShowConfirm("Delete Folder",
                        $"Delete the folder '{fileEntry.Name}'?") == true)
                {
                    await reportProvider.DeleteFolder(fileEntry.ReportFolder);
                    // The deleted node is gone, so its parent is refreshed and becomes the
                    // selection.
                    await fileEntry.Parent.LoadItems(true);
                    _providerTreeRef.Rebind();
                    SelectedTreeNodes = new List<object>()
                    {
                        fileEntry.Parent
                    };
                }
            }
        }
    }

    private async Task RenameItem(FlatFileEntry fileEntry)
    {
        await TreeContextMenuRef.HideAsync();
        var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == fileEntry.ReportProviderInstanceId);
        if (reportProvider != null)
        {
            var capabilities = reportProvider.GetFileManagementCapabilities();
            
            if (fileEntry.IsFolder && capabilities.FolderRename)
            {
                var newFolderName = await _notificationService.ShowPrompt("Rename Folder", "New folder name:",
                    fileEntry.Name ?? "");
                if (string.IsNullOrEmpty(newFolderName))
                {
                    return;
                }
                
                if (Path.GetInvalidFileNameChars().Any(x => newFolderName.Contains(x)))
                {
                    _notificationService.ShowWarning(
                        "Unable to rename folder. Folder name cannot contain the following characters (" +
                        GetInvalidPathCharacters() + ").");
                    return;
                }

                // An unchanged name skips the provider call; for example, renaming "Reports" to
                // "Reports" changes nothing.
                if (!string.IsNullOrEmpty(newFolderName) && newFolderName != fileEntry.Name)
                {
                    // The provider receives the parent folder, the folder itself, and the old and
                    // new names.
                    await reportProvider.RenameFolder(fileEntry.Parent.ReportFolder, fileEntry.ReportFolder, fileEntry.Name, newFolderName);
                    await fileEntry.Parent.LoadItems(true);
                    _providerTreeRef.Rebind();
                }
            }
        }
    }

    public async Task ShowTreeContextMenu(MouseEventArgs e, FlatFileEntry clickedItem)
    {
        try
        {
            // The item is stored before the null check, so right-clicking empty space clears the
            // previously clicked item.
            ContextClickedItem = clickedItem;
            if (ContextClickedItem == null)
            {
                return;
            }

            await TreeContextMenuRef.ShowAsync(e.ClientX, e.ClientY);
        }
        catch (Exception exc)
        {
            _notificationService.ShowError(exc);
        }
    }
    
    public FlatFileEntry ContextClickedItem { get; set; }
    /// <summary>
    /// The create and rename branches clear ContextClickedItem when they finish; delete leaves it
    /// set, and every branch ends with a re-render.
    /// </summary>
    private async Task ContextMenuClickHandler(ContextMenuItem itm)
    {
        await TreeContextMenuRef.HideAsync();
        try
        { 
            if (itm.Id == "create")
            {
                await CreateFolder(ContextClickedItem);
                ContextClickedItem = null;
            }
            if (itm.Id == "rename")
            {
                await RenameItem(ContextClickedItem);
                ContextClickedItem = null;
            }
            else if (itm.Id == "delete")
            {
                await DeleteItem(ContextClickedItem);
            }

            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }
    
    /// <summary>
    /// Called for each menu item and reads ContextClickedItem, so it needs ShowTreeContextMenu to
    /// have stored an entry. Rename is enabled for files, but RenameItem acts only on folders.
    /// </summary>
    private bool EnableContextMenuItem(string itemId)
    {
        if (itemId == "create")
        {
            return (!ContextClickedItem.IsFile);
        }
        if (itemId == "upload")
        {
            return (!ContextClickedItem.IsFile);
        }
        if (itemId == "rename")
        {
            return (ContextClickedItem.IsFile || ContextClickedItem.IsFolder);
        }
        if (itemId == "delete")
        {
            return (!ContextClickedItem.IsProvider);
        }

        return (false);
    }
    
    /// <summary>
    /// Fixed display text, joined by commas without spaces, for example "&lt; (less than),&gt;
    /// (greater than),...".
    /// </summary>
    private string GetInvalidPathCharacters()
    {
        var invalidChars = new List<string>
        {
            "< (less than)",
            "> (greater than)",
            ": (colon)",
            "\" (double quote)",
            "/ (forward slash)",
            "\\ (backslash)",
            "| (vertical bar or pipe)",
            "? (question mark)",
            "* (asterisk)"
        };

        return string.Join(',', invalidChars);
    }
}
