/*
 * Lets the user browse report providers as a folder tree, pick report files from a grid and manage
 * folders and files, then returns the chosen files to whoever opened the dialog. OnInitialized
 * loads the providers, keeps only those allowed by ProviderFilters and wraps each one as a root
 * FlatFileEntry. Assigning SelectedTreeNodes starts a background load of that node's items into
 * Files, which the grid shows, and expanding a tree node loads its children lazily. Create,
 * rename, delete and upload each find the owning provider by instance ID, check its
 * FileManagementCapabilities, validate the name, call the provider, force a reload of the affected
 * folder and rebind the tree or grid. OK closes the dialog with a CompleteEventArgs holding only
 * the selected entries that are files.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using System.IO;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs
{
    public partial class SelectReportDialog
    {
        
        /// <summary>
        /// Shows errors, warnings, text prompts and confirmations; every error caught in this class
        /// goes through it.
        /// </summary>
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost { get; set; }
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
        [Inject] private ISourceReportService _sourceReportService { get; set; }

        [Parameter] public bool AllowMultiSelect { get; set; } = false;
        /// <summary>
        /// A null or empty list lets IsFileAvailable accept every file type; otherwise a file
        /// passes only when its ReportFile.Type is in the list.
        /// </summary>
        [Parameter] public List<ReportSourceFileType> FileFilters { get; set; }

        /// <summary>
        /// Compared with each provider's Settings.ProviderType; a null or empty list keeps all
        /// providers.
        /// </summary>
        [Parameter] public List<string> ProviderFilters { get; set; }

        /// <summary>
        /// Providers left after filtering; tree entries are mapped back to their provider by
        /// matching ProviderInstanceID with ReportProviderInstanceId.
        /// </summary>
        private List<IReportProvider> _providers = new List<IReportProvider>();

        /// <summary>
        /// Bound from the markup and used to call Rebind after the data behind the tree or grid is
        /// reloaded.
        /// </summary>
        private TelerikTreeView _providerTreeRef;
        private TelerikGrid<FlatFileEntry> _fileGridRef;

        /// <summary>
        /// Grid selection; OnOK builds the result from it, and UploadFiles replaces it with the
        /// first uploaded file.
        /// </summary>
        public IEnumerable<FlatFileEntry> SelectedItems { get; set; } = new List<FlatFileEntry>();
        /// <summary>
        /// CreateFolder appends the parent folder here so the new child is visible in the tree.
        /// </summary>
        public IEnumerable<object> ExpandedItems { get; set; } = new List<object>();

        /// <summary>
        /// Rows shown in the file grid, replaced wholesale by LoadFolderFiles each time a folder is
        /// loaded.
        /// </summary>
        public List<FlatFileEntry> Files { get; set; } = new List<FlatFileEntry>();

        /// <summary>
        /// One root entry per provider, used as the tree's top level.
        /// </summary>
        public List<FlatFileEntry> HierarchicalData { get; set; }

        public TelerikContextMenu<ContextMenuItem> TreeContextMenuRef { get; set; }
        public List<ContextMenuItem> TreeMenuItems { get; set; } 


        private IEnumerable<object> _selectedTreeNodes;
        /// <summary>
        /// Assigning this property, from the tree or from code in OnInitialized, CreateFolder and
        /// DeleteItem, also reloads the grid for the first selected node.
        /// </summary>
        public IEnumerable<object> SelectedTreeNodes
        {
            get { return _selectedTreeNodes; }
            set
            {
                _selectedTreeNodes = value;
                // Started with Task.Run and not awaited, so the setter returns before the files
                // are loaded; TreeSelectionChanged catches its own errors and re-renders through
                // InvokeAsync.
                Task.Run(async () => { await TreeSelectionChanged(value); });
            }
        }
        

        private void OnCancel()
        {
            MudDialog.Cancel();
        }

        /// <summary>
        /// Folder rows in SelectedItems are dropped; only entries with IsFile contribute their
        /// ReportFile, and Success is always true on this path.
        /// </summary>
        private void OnOK()
        {
            MudDialog.Close(DialogResult.Ok(new CompleteEventArgs()
            {
                Success = true,
                ReportFiles = SelectedItems.Where(x => x.IsFile).Select(x => x.ReportFile).ToList()
            }));
        }

        /// <summary>
        /// The clicked row only has to pass the file-type filter; the dialog result is still built
        /// from SelectedItems, not from the clicked row.
        /// </summary>
        private void GridRowDoubleClick(GridRowClickEventArgs obj)
        {
            if (obj.Item is FlatFileEntry fileEntry && IsFileAvailable(fileEntry))
            {
                OnOK();
            }
        }

        protected override void OnInitialized()
        {
            try
            {
                // These ids are the ones ContextMenuClickHandler and EnableContextMenuItem compare
                // against.
                TreeMenuItems = new List<ContextMenuItem>()
                {
                    new ContextMenuItem("create", "Create Folder...", ""),
                    new ContextMenuItem("rename", "Rename...", ""),
                    new ContextMenuItem("delete", "Delete...", ""),
                };

                _providers = _sourceReportService.GetReportProviders(pluginServiceProviderHost, true);
                if (ProviderFilters != null && ProviderFilters.Count > 0)
                {
                    _providers = _providers.Where(x => ProviderFilters.Contains(x.Settings.ProviderType)).ToList();
                }
                HierarchicalData = _providers.Select(x => new FlatFileEntry(x)).ToList();

                // Only when nothing is selected yet, the first provider root is selected so the
                // grid shows its files at once; with no providers an empty list is assigned, and
                // TreeSelectionChanged returns early on it.
                if (SelectedTreeNodes == null)
                {
                    IEnumerable<object> foli = !HierarchicalData.Any() ? new List<FlatFileEntry>() : new List<FlatFileEntry>() { HierarchicalData.FirstOrDefault() };
                    SelectedTreeNodes = foli;
                }
            }
            catch (Exception ex)
            {
                // A failure while loading providers is reported, and the dialog keeps whatever
                // state was set before the exception.
                _notificationService.ShowError(ex);
            }

        }

        /// <summary>
        /// Collapse events are ignored. On expand, the node's children are loaded without forcing,
        /// then the component re-renders so the tree shows them.
        /// </summary>
        private async Task LoadChildren(TreeViewExpandEventArgs args)
        {
            try
            {
                if (!args.Expanded) { return; }

                var foldermodel = args.Item as FlatFileEntry;
                await foldermodel?.LoadItems();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Only the first selected node is used, so a multi-node tree selection still shows a
        /// single folder; null, empty or non-FlatFileEntry input leaves the grid unchanged.
        /// </summary>
        private async Task TreeSelectionChanged(IEnumerable<object> items)
        {
            try
            {
                if (items == null)
                {
                    return;
                }
                var selectedItem = items.FirstOrDefault() as FlatFileEntry;
                if (selectedItem == null)
                {
                    return;
                }

                await LoadFolderFiles(selectedItem);
                // InvokeAsync is needed because this runs on a thread-pool thread started from the
                // SelectedTreeNodes setter.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// With force set to true, the entry reloads its items even if already loaded; the
        /// file-management methods use this after changing a folder. Files gets a new list copied
        /// from Items.
        /// </summary>
        private async Task LoadFolderFiles(FlatFileEntry fileEntry, bool force = false)
        {
            await fileEntry.LoadItems(force);
            Files = fileEntry.Items.ToList();
        }

        /// <summary>
        /// Example: with FileFilters holding only type A, an entry whose ReportFile.Type is A
        /// returns true and any other type returns false.
        /// </summary>
        private bool IsFileAvailable(FlatFileEntry fileEntry)
        {
            if (FileFilters == null || !FileFilters.Any())
            {
                return true;
            }

            return FileFilters.Contains(fileEntry.ReportFile.Type);
        }
        /// <summary>
        /// Enter confirms only when at least one row is selected and every selected row passes the
        /// file-type filter; Escape cancels, and other keys are ignored.
        /// </summary>
        private void KeyUpHandler(KeyboardEventArgs arg)
        {
            if (arg.Key == "Enter")
            {
                if (SelectedItems.Any() && SelectedItems.All(IsFileAvailable))
                {
                    OnOK();
                }
            }
            else if (arg.Key == "Escape")
            {
                OnCancel();
            }
        }

        /// <summary>
        /// Nothing happens for a null item, an unknown provider or a provider without FolderCreate.
        /// An empty prompt result stops before any change, and a name with invalid characters only
        /// raises a warning.
        /// </summary>
        private async Task CreateFolder(FlatFileEntry selectedTreeItem)
        {
            if (selectedTreeItem != null)
            {
                var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == selectedTreeItem.ReportProviderInstanceId);
                if (reportProvider != null)
                {
                    FileManagementCapabilities folderCapabilities = reportProvider.GetFileManagementCapabilities();
                    if (folderCapabilities.FolderCreate)
                    {
                        var newFolderName =
                            await _notificationService.ShowPrompt("Create Folder", "New folder name:", "New Folder");
                        if (string.IsNullOrEmpty(newFolderName))
                        {
                            return;
                        }

                        // Path.GetInvalidFileNameChars depends on the server's operating system,
                        // while the warning text always lists the fixed set from
                        // GetInvalidPathCharacters.
                        if (Path.GetInvalidFileNameChars().Any(x => newFolderName.Contains(x)))
                        {
                            _notificationService.ShowWarning(
                                $"Unable to create folder. Folder name cannot contain the following characters ({GetInvalidPathCharacters()}).");
                            return;
                        }

                        await reportProvider.CreateFolder(selectedTreeItem.ReportFolder, newFolderName);
                        // A forced reload is needed so the new folder is among Folders; the parent
                        // is then expanded so it can be shown.
                        await selectedTreeItem.LoadItems(true);

                        _providerTreeRef.Rebind();
                        ExpandedItems = ExpandedItems.Append(selectedTreeItem);

                        // The new folder is found by exact name; if none matches, the tree
                        // selection stays as it was.
                        var createdChild = selectedTreeItem.Folders
                            .FirstOrDefault(x => x.Name == newFolderName);
                        if (createdChild != null)
                        {
                            // Selecting the new folder also loads its, at first empty, contents
                            // into the grid through the setter.
                            SelectedTreeNodes = new List<object>() { createdChild };
                        }


                    }
                }
            }
        }


        /// <summary>
        /// The menu is hidden first. A deleted file causes its parent's files to be reloaded into
        /// the grid; a deleted folder causes the parent to be reloaded, the tree rebound and the
        /// parent selected, so the grid shows the parent's contents.
        /// </summary>
        private async Task DeleteItem(FlatFileEntry fileEntry)
        {
            await TreeContextMenuRef.HideAsync();
            var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == fileEntry.ReportProviderInstanceId);
            if (reportProvider != null)
            {
                FileManagementCapabilities folderCapabilities = reportProvider.GetFileManagementCapabilities();
                if (fileEntry.IsFile && folderCapabilities.FileDelete)
                {
                    var deleteFile =
                        await _notificationService.ShowConfirm("Delete File", $"Delete the file '{fileEntry.Name}'?");
                    if (deleteFile)
                    {
                        await reportProvider.DeleteFile(fileEntry.ReportFile);
                        await LoadFolderFiles(fileEntry.Parent, true);
                        _fileGridRef.Rebind();
                    }
                }
                else if (fileEntry.IsFolder && folderCapabilities.FolderDelete)
                {
                    var deleteFile =
                        await _notificationService.ShowConfirm("Delete Folder",
                            $"Delete the folder '{fileEntry.Name}'?");
                    if (deleteFile)
                    {
                        await reportProvider.DeleteFolder(fileEntry.ReportFolder);
                        await fileEntry.Parent.LoadItems(true);
                        _providerTreeRef.Rebind();

                        SelectedTreeNodes = new List<object>() { fileEntry.Parent };
                    }
                }

            }
        }

        /// <summary>
        /// The prompt is prefilled with the current name. An empty result cancels, invalid
        /// characters only warn, and an unchanged name makes no provider call.
        /// </summary>
        private async Task RenameItem(FlatFileEntry fileEntry)
        {
            await TreeContextMenuRef.HideAsync();
            var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == fileEntry.ReportProviderInstanceId);
            if (reportProvider != null)
            {
                FileManagementCapabilities folderCapabilities = reportProvider.GetFileManagementCapabilities();
                if (fileEntry.IsFile && folderCapabilities.FileRename)
                {
                    var newFileName =
                        await _notificationService.ShowPrompt("Rename File", "New file name:", fileEntry.Name ?? "");


                    if (string.IsNullOrEmpty(newFileName))
                    {
                        return;
                    }
                    if (Path.GetInvalidFileNameChars().Any(x => newFileName.Contains(x)))
                    {
                        _notificationService.ShowWarning($"Unable to rename file. File name cannot contain the following characters ({GetInvalidPathCharacters()}).");
                        return;
                    }

                    if (!string.IsNullOrEmpty(newFileName) && newFileName != fileEntry.Name)
                    {
                        // The provider receives the parent folder, the file and both old and new
                        // names.
                        await reportProvider.RenameFile(fileEntry.Parent.ReportFolder, fileEntry.ReportFile,
                            fileEntry.Name, newFileName);
                        await LoadFolderFiles(fileEntry.Parent, true);
                        _fileGridRef.Rebind();
                    }

                }
                else if (fileEntry.IsFolder && folderCapabilities.FolderRename)
                {
                    var newFolderName =
                        await _notificationService.ShowPrompt("Rename Folder", "New folder name:", fileEntry.Name ?? "");

                    if (string.IsNullOrEmpty(newFolderName))
                    {
                        return;
                    }

                    if (Path.GetInvalidFileNameChars().Any(x => newFolderName.Contains(x)))
                    {
                        _notificationService.ShowWarning($"Unable to rename folder. Folder name cannot contain the following characters ({GetInvalidPathCharacters()}).");
                        return;
                    }

                    if (!string.IsNullOrEmpty(newFolderName) && newFolderName != fileEntry.Name)
                    {
                        await reportProvider.RenameFolder(fileEntry.Parent.ReportFolder, fileEntry.ReportFolder,
                            fileEntry.Name, newFolderName);
                        // After a folder rename, the parent is reloaded and the tree rebound, but
                        // the tree selection and grid are left unchanged.
                        await fileEntry.Parent.LoadItems(true);
                        _providerTreeRef.Rebind();
                    }
                }
            }
        }


        /// <summary>
        /// Remembers the right-clicked entry for the menu handlers and EnableContextMenuItem; a
        /// null entry shows no menu.
        /// </summary>
        public async Task ShowTreeContextMenu(MouseEventArgs e, FlatFileEntry clickedItem)
        {
            try
            {
                ContextClickedItem = clickedItem;
                if (ContextClickedItem == null)
                {
                    return;
                }
                await TreeContextMenuRef.ShowAsync(e.ClientX, e.ClientY);

            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        public FlatFileEntry ContextClickedItem { get; set; }

        /// <summary>
        /// create and rename are separate if statements, but since ids differ only one branch runs
        /// per click. ContextClickedItem is cleared after create and rename.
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
                this.StateHasChanged();

            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        /// <summary>
        /// Reads ContextClickedItem, so ShowTreeContextMenu must have set it. create and upload are
        /// enabled only on non-file entries, rename only on files or folders, delete on anything
        /// that is not a provider root, and unknown ids are disabled.
        /// </summary>
        private bool EnableContextMenuItem(string itemId)
        {
            if (itemId == "create")
            {
                return !ContextClickedItem.IsFile;
            }

            if (itemId == "upload")
            {
                return !ContextClickedItem.IsFile;
            }


            if (itemId == "rename")
            {
                return ContextClickedItem.IsFile || ContextClickedItem.IsFolder;
            }

            if (itemId == "delete")
            {
                return !ContextClickedItem.IsProvider;
            }

            return false;
        }

        /// <summary>
        /// Every name is checked before any upload, so one invalid name stops the whole batch with
        /// nothing uploaded. Files go to the first selected tree node, and only if its provider
        /// allows FileUpload.
        /// </summary>
        private async Task UploadFiles(IReadOnlyList<IBrowserFile> files)
        {
            try
            {
                foreach (var file in files)
                {
                    if (Path.GetInvalidFileNameChars().Any(x => file.Name.Contains(x)))
                    {
                        _notificationService.ShowWarning(
                            $"Unable to upload '{file.Name}'. File name cannot contain the following characters ({GetInvalidPathCharacters()}).");
                        return;
                    }
                }

                var selectedProviderNode = SelectedTreeNodes.FirstOrDefault();
                if (selectedProviderNode != null)
                {
                    var selectedTreeItem = selectedProviderNode as FlatFileEntry;
                    var reportProvider = _providers.FirstOrDefault(x => x.Settings.ProviderInstanceID == selectedTreeItem.ReportProviderInstanceId);
                    if (reportProvider != null)
                    {
                        FileManagementCapabilities folderCapabilities = reportProvider.GetFileManagementCapabilities();
                        if (folderCapabilities.FileUpload)
                        {
                            // Remembers the first file's name so the upload can be selected in the
                            // grid after the reload.
                            string firstFileName = "";
                            foreach (var file in files)
                            {
                                if (string.IsNullOrEmpty(firstFileName))
                                {
                                    firstFileName = file.Name;
                                }
                                var ms = new MemoryStream();
                                // Passing long.MaxValue lifts the default size limit of
                                // OpenReadStream, so each file is buffered fully in memory before
                                // being handed to the provider.
                                await file.OpenReadStream(long.MaxValue).CopyToAsync(ms);
                                await reportProvider.UploadFile(selectedTreeItem.ReportFolder, file.Name, ms);
                            }

                            await LoadFolderFiles(selectedTreeItem, true);
                            _fileGridRef.Rebind();

                            // The uploaded file is matched by exact name in the reloaded items;
                            // without a match, SelectedItems is left unchanged.
                            var uploadedFile = selectedTreeItem.Items.FirstOrDefault(x => x.Name == firstFileName);
                            if (uploadedFile != null)
                            {
                                SelectedItems = new List<FlatFileEntry>() { uploadedFile };
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
            finally
            {
                // Hides the menu whether the upload succeeded, failed or returned early.
                await TreeContextMenuRef.HideAsync();
            }
        }

        /// <summary>
        /// Returns a fixed, readable list joined with commas and no spaces, for use in warnings; it
        /// does not read the set that Path.GetInvalidFileNameChars returns.
        /// </summary>
        private string GetInvalidPathCharacters()
        {
            var invalidNames = new List<string>()
            {
                "< (less than)",
                "> (greater than)",
                ": (colon)",
                "\" (double quote)",
                "/ (forward slash)",
                "\\ (backslash)",
                "| (vertical bar or pipe)",
                "? (question mark)",
                "* (asterisk)",
            };

            return string.Join(',', invalidNames);
        }
        
        /// <summary>
        /// Returns true only when a tree node is selected and its Capabilities allow FileUpload;
        /// with no selected node it returns false.
        /// </summary>
        private bool ShowCommandColumn()
        {
            var selectedProviderNode = SelectedTreeNodes.FirstOrDefault();
            if (selectedProviderNode == null)
            {
                return false;
            }

            var selectedTreeItem = selectedProviderNode as FlatFileEntry;
            return selectedTreeItem.Capabilities.FileUpload;
        }

        /// <summary>
        /// Result carried by DialogResult.Ok; ReportFiles holds only the selected entries that are
        /// files.
        /// </summary>
        public class CompleteEventArgs
        {
            public bool Success { get; set; }

            public List<ReportFile> ReportFiles { get; set; }
        }
    }
}
