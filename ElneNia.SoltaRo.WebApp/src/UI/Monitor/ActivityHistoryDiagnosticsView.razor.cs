/*
 * Blazor component for browsing an archived job execution database: a navigation tree of runtime
 * job history entries sits beside tabs for log messages, file attachments and HTTP trace (HAR)
 * entries. Selecting a tree node queries the database on a background task, fills the shared list
 * fields, cuts the log and trace lists to their first 250 items for display, and then re-renders.
 * The render fragments read those fields each time they render, so handlers change state by
 * reassigning fields and letting the component re-render. The Log tab header can switch between
 * the job log and report logs found under "/RuntimeReports/", expand the cut list, or download it.
 * Attachment and trace rows open dialogs or save files through FileExporter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Dialogs;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.HttpRecorder.Repositories.HAR;
using System.IO;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using System;
using ElneNia.SoltaRo.Web.Common.UI.Controls.TelerikLocalization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor;

public class ActivityHistoryDiagnosticsView : ComponentBase
{
    /// <summary>
    /// Supplied by the parent and read as early as OnInitializedAsync, so it must be set before the
    /// component initializes; every data load goes through it.
    /// </summary>
    [Parameter] public IJobExecutionDatabase JobExecutionDatabase { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }
    /// <summary>
    /// Each handler catches its exceptions and passes them here, so failures appear as
    /// notifications instead of breaking the circuit.
    /// </summary>
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private IDialogService _dialogService { get; set; }

    /// <summary>
    /// Holds a single root node built in OnInitializedAsync; the tree view reads child nodes
    /// through the "Children" field.
    /// </summary>
    public List<JobLogNavigation> TreeHierarchy { get; set; } = new();
    /// <summary>
    /// Replaced by the collection the tree view reports on each selection change; starts empty so
    /// nothing is selected on first render.
    /// </summary>
    public IEnumerable<object> TreeSelection { get; set; } = new List<object>();
    public JobLogNavigation SelectedJobLogNavigationItem { get; set; }
    /// <summary>
    /// Stays null until OnInitializedAsync puts the root in it, which makes the root render
    /// expanded.
    /// </summary>
    public IEnumerable<object> TreeExpansion { get; set; }
    /// <summary>
    /// File, trace and message lists are refilled on each tree selection; the *Filtered lists are
    /// what the tabs render, and the unfiltered lists are what the expand buttons and downloads
    /// use.
    /// </summary>
    public List<IArchiveLogFileEntry> FileEntries { get; set; } = new();
    public List<IArchiveLogHarEntry> TraceEntries { get; set; } = new();
    public List<IArchiveLogHarEntry> TraceEntriesFiltered { get; set; } = new();
    public List<IArchiveLogMessageEntry> LogEntries { get; set; } = new();
    public List<IArchiveLogMessageEntry> LogEntriesFiltered { get; set; } = new();
    /// <summary>
    /// Baseline for the elapsed column in the log list: the DateCreated of the first entry in
    /// LogEntries, or DateTime.MinValue when that list is empty.
    /// </summary>
    public DateTime LogEntriesStart { get; set; }


    /// <summary>
    /// Report names relative to "&lt;selected path&gt;/RuntimeReports/", used to build the log
    /// chooser menu; it is emptied when the root node is selected.
    /// </summary>
    public List<string> RuntimeJobLogPaths { get; set; }
    /// <summary>
    /// Every message entry under the selected path, descendants included; the context menu handler
    /// filters this list again to switch logs, so it must stay loaded for the current selection.
    /// </summary>
    public List<IArchiveLogMessageEntry> RuntimeJobLogLogEntries { get; set; }
    public string LogFileName { get; set; }
    /// <summary>
    /// Assigned by the component reference capture during render, so it is null until the first
    /// render has finished.
    /// </summary>
    public TelerikContextMenu<ContextMenuItem> TabContextMenu { get; set; }
    /// <summary>
    /// Rebuilt each time ShowContextMenu runs, before the menu is shown.
    /// </summary>
    public List<ContextMenuItem> JobLogMenuItems { get; set; }
    /// <summary>
    /// When true the "Show Full Log" header button is hidden; ShowFullHarLog does the same for the
    /// Trace tab.
    /// </summary>
    public bool ShowFullLog { get; set; } = false;
    public bool ShowFullHarLog { get; set; } = false;

    /// <summary>
    /// Wraps the view in the Error component and lays out the shared context menu plus a two-pane
    /// splitter: the navigation tree on the left and the tabs on the right. Sequence numbers are
    /// fixed literals so the renderer can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "history-diagnostics-container");

            content.OpenComponent<TelerikContextMenu<ContextMenuItem>>(4);
            content.AddAttribute(5, "Class", "k-context-menu");
            content.AddAttribute(6, "Data", JobLogMenuItems);
            content.AddAttribute(7, "OnClick", EventCallback.Factory.Create<ContextMenuItem>(this, TabContextMenuClickHandler));
            // The captured reference is what ShowContextMenu and TabContextMenuClickHandler use to
            // show and hide the menu.
            content.AddComponentReferenceCapture(8, menu => TabContextMenu = (TelerikContextMenu<ContextMenuItem>)menu);
            content.CloseComponent();

            content.OpenComponent<TelerikSplitter>(9);
            content.AddAttribute(10, "Height", "100%");
            content.AddAttribute(11, "Width", "100%");
            content.AddAttribute(12, "Class", "diagnostics-splitter");
            content.AddAttribute(13, "SplitterPanes", (RenderFragment)(panes =>
            {
                panes.OpenComponent<SplitterPane>(14);
                panes.AddAttribute(15, "Size", "300px");
                panes.AddAttribute(16, "Min", "10%");
                panes.AddAttribute(17, "Max", "50%");
                panes.AddAttribute(18, "Collapsible", false);
                panes.AddAttribute(19, "Class", "diagnostics-splitter-tree");
                // Each method passed as a fragment gets its own builder scope, so
                // BuildNavigationTree and BuildTabs can restart their sequence numbers at 0.
                panes.AddAttribute(20, "ChildContent", (RenderFragment)BuildNavigationTree);
                panes.CloseComponent();

                panes.OpenComponent<SplitterPane>(21);
                panes.AddAttribute(22, "Class", "diagnostics-splitter-content");
                panes.AddAttribute(23, "ChildContent", (RenderFragment)BuildTabs);
                panes.CloseComponent();
            }));
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The root's empty path is the marker OnSelectedItemsChanged checks to load the
        // whole-database view; each child takes EntryBasePath as both its display name and its
        // path.
        JobLogNavigation root = new JobLogNavigation("Job", string.Empty)
        {
            Children = JobExecutionDatabase.GetRuntimeJobHistory().Select(x =>
            {
                return new JobLogNavigation(x.EntryBasePath, x.EntryBasePath);
            }).ToList()
        };
        TreeHierarchy = new List<JobLogNavigation>() { root };
        TreeExpansion = new List<JobLogNavigation>() { root };

        // The tree data is assigned before base initialization returns, so the first render
        // already shows the root and its children.
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Loads every list for the chosen node and resets both expand flags, then re-renders. Single
    /// selection mode is used, so the first item is the whole selection; an item that is not a
    /// JobLogNavigation casts to null and nothing loads.
    /// </summary>
    private async Task OnSelectedItemsChanged(IEnumerable<object> selection)
    {
        try
        {
            var list = selection.ToList();
            TreeSelection = list;
            SelectedJobLogNavigationItem = list?.FirstOrDefault() as JobLogNavigation;
            if (SelectedJobLogNavigationItem != null)
            {
                // The database queries run on a thread-pool task, off the render dispatcher;
                // fields are assigned inside that task, and the re-render afterwards goes through
                // InvokeAsync.
                await Task.Run(() =>
                {
                    ShowFullLog = false;
                    ShowFullHarLog = false;
                    // Root node: file and message entries are read for the empty path without
                    // includeDescendants, every HAR entry is read, and the report lists are
                    // cleared so the log header shows no chooser caret.
                    if (SelectedJobLogNavigationItem.Path == string.Empty)
                    {
                        FileEntries = JobExecutionDatabase.GetFileEntries(string.Empty);
                        LogEntries = JobExecutionDatabase.GetMessageEntries(string.Empty);
                        TraceEntries = JobExecutionDatabase.GetHarEntries();
                        LogFileName = "Log";
                        RuntimeJobLogLogEntries = new List<IArchiveLogMessageEntry>();
                        RuntimeJobLogPaths = new List<string>();
                    }
                    else
                    {
                        // Job node: entries are read with descendants, and trace entries are
                        // cleared, which hides the Trace tab.
                        FileEntries = JobExecutionDatabase.GetFileEntries(SelectedJobLogNavigationItem.Path, includeDescendants: true);
                        RuntimeJobLogLogEntries = JobExecutionDatabase.GetMessageEntries(SelectedJobLogNavigationItem.Path, includeDescendants: true);
                        // Example: with selected path "A", entries at "A/RuntimeReports/R1" and
                        // "A/RuntimeReports/R2" yield ["R1", "R2"]; repeated paths collapse
                        // through Distinct.
                        RuntimeJobLogPaths = RuntimeJobLogLogEntries.Where(x => x.Path.StartsWith(SelectedJobLogNavigationItem.Path + "/RuntimeReports/")).Select(x => x.Path.Replace(SelectedJobLogNavigationItem.Path + "/RuntimeReports/", string.Empty)).Distinct().ToList();
                        // The job log itself holds only entries whose path equals the selected
                        // path exactly; report entries stay in RuntimeJobLogLogEntries for the
                        // chooser.
                        LogEntries = RuntimeJobLogLogEntries.Where(x => x.Path == SelectedJobLogNavigationItem.Path).ToList();
                        LogFileName = SelectedJobLogNavigationItem.Path + " Job Log";
                        TraceEntries = new List<IArchiveLogHarEntry>();
                    }
                    LogEntriesStart = LogEntries.FirstOrDefault()?.DateCreated ?? DateTime.MinValue;
                    // Example: 1000 entries show items 0 to 249 and ShowFullLog stays false, so
                    // the expand button appears; 40 entries show all 40 and ShowFullLog becomes
                    // true.
                    LogEntriesFiltered = LogEntries.GetRange(0, Math.Min(250, LogEntries.Count));
                    if (LogEntries.Count < 250)
                        ShowFullLog = true;
                    // The same 250-item cut and flag rule applies to the HTTP trace list.
                    TraceEntriesFiltered = TraceEntries.GetRange(0, Math.Min(250, TraceEntries.Count));
                    if (TraceEntries.Count < 250)
                        ShowFullHarLog = true;
                });
                // The handler runs on the dispatcher after the background task; InvokeAsync makes
                // sure StateHasChanged is called there.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception e)
        {
            // Fields are assigned one at a time, so a failure partway through leaves some lists
            // from the new selection and some from the old one.
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Points LogEntriesFiltered at the full LogEntries list and sets the flag, which removes the
    /// expand button on the next render. It returns a completed task to fit the async callback
    /// signature.
    /// </summary>
    public Task DoShowFullLog()
    {
        try
        {
            ShowFullLog = true;
            LogEntriesFiltered = LogEntries;
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same as DoShowFullLog but for the trace list and its flag.
    /// </summary>
    public Task DoShowFullHarLog()
    {
        try
        {
            ShowFullHarLog = true;
            TraceEntriesFiltered = TraceEntries;
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the download from LogEntries, not the filtered list, so it contains the whole active
    /// log even when only 250 lines are on screen. The file is named after LogFileName, e.g.
    /// "Log.txt" for the root node.
    /// </summary>
    public Task DownloadActiveLog()
    {
        try
        {
            var log = LogEntries.Select(CreateLogLine)
                .ToDelimitedList(Environment.NewLine);
            var byteArray = Encoding.UTF8.GetBytes(log);
            DownloadFile($"{LogFileName}.txt", byteArray);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Tab-separated level, entry id, timestamp (month/day/year, 24-hour time, hundredths of a
    /// second) and message, using the same timestamp format as the log list. When an error message
    /// is present, the message and its details follow on separate lines, so one entry can take up
    /// three or more lines.
    /// </summary>
    private string CreateLogLine(IArchiveLogMessageEntry entry)
    {
        string line = $"{entry.LogLevel}\t{entry.EntryId}\t{entry.DateCreated.ToString("MM/dd/yyyy HH:mm:ss.ff")}\t{entry.Message}";
        if (!string.IsNullOrEmpty(entry.ErrorMessage))
        {
            return $"{line}{Environment.NewLine}{entry.ErrorMessage}{Environment.NewLine}{entry.ErrorDetails}";
        }
        return line;
    }

    /// <summary>
    /// Reads every HAR entry from the database, whatever node is selected, and merges them into one
    /// archive. Throwing when there are none sends the explanation to the user through the catch
    /// below.
    /// </summary>
    private void DownloadHarFile()
    {
        try
        {
            var harEntries = JobExecutionDatabase.GetHarEntries();
            //this should be a concatenation of all har entries
            if (harEntries == null || harEntries.Count == 0)
            {
                throw new Exception($"This history item does not contain any HTTP Trace information. Re-run the job with Trace Logging enabled.");
            }
            // The first archive supplies the header of the result; the log entries of every later
            // archive are appended to it in list order.
            var httpArchive = harEntries.First().GetHttpArchive();
            foreach (var entry in harEntries.Skip(1))
            {
                var entryArchive = entry.GetHttpArchive();
                httpArchive.Log.Entries.AddRange(entryArchive.Log.Entries);
            }
            // Indented camelCase JSON; the download overload for a single entry uses the same
            // settings and the same "archive.har" file name.
            string json = JsonConvert.SerializeObject(httpArchive, new JsonSerializerSettings()
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            var byteArray = Encoding.UTF8.GetBytes(json);
            FileExporter.Save(JsRuntime, byteArray, "application/json", "archive.har");
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Builds the log chooser menu: an item with an empty command for the selected job's own log,
    /// the item created from true, then one item per report path whose command is the report name.
    /// The menu then opens at the mouse position.
    /// </summary>
    public async Task ShowContextMenu(MouseEventArgs e)
    {
        try
        {
            JobLogMenuItems = new List<ContextMenuItem>{
                new ContextMenuItem(string.Empty, $"{SelectedJobLogNavigationItem.Name} Job Log"),
                new ContextMenuItem(true)
            };
            foreach (string path in RuntimeJobLogPaths)
            {
                JobLogMenuItems.Add(new ContextMenuItem(path, $"{path} Report Log"));
            }
            await TabContextMenu.ShowAsync(e.ClientX, e.ClientY);
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Hides the menu before swapping the log, then reapplies the 250-entry cut and flag rule. The
    /// EventCallback is created with this component as receiver, so the component re-renders after
    /// the handler without an explicit StateHasChanged. LogEntriesStart keeps the value set at the
    /// last tree selection.
    /// </summary>
    private async Task TabContextMenuClickHandler(ContextMenuItem itm)
    {
        try
        {
            await TabContextMenu.HideAsync();
            ShowFullLog = false;
            // Empty command means the job's own log: entries whose path equals the selected path.
            if (itm.CommandName == string.Empty)
            {
                LogEntries = RuntimeJobLogLogEntries.Where(x => x.Path == SelectedJobLogNavigationItem.Path).ToList();
                LogFileName = SelectedJobLogNavigationItem.Path + " Job Log";
                LogEntriesFiltered = LogEntries.GetRange(0, Math.Min(250, LogEntries.Count));
                ShowFullLog = LogEntries.Count < 250;
                return;
            }
            // Example: selected "A" and chosen "R1" filters on path "A/RuntimeReports/R1" and
            // titles the tab "R1 Report Log".
            LogEntries = RuntimeJobLogLogEntries.Where(x => x.Path == SelectedJobLogNavigationItem.Path + "/RuntimeReports/" + itm.CommandName).ToList();
            LogFileName = itm.CommandName + " Report Log";
            LogEntriesFiltered = LogEntries.GetRange(0, Math.Min(250, LogEntries.Count));
            ShowFullLog = LogEntries.Count < 250;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Shows text, JSON, log and PNG files under 2,000,000 bytes in a dialog and downloads anything
    /// else. No file data means nothing happens. Path.GetExtension returns an empty string for
    /// names without an extension, so such files always download.
    /// </summary>
    private async Task ShowFileLogDetails(IArchiveLogFileEntry fileEntry)
    {
        try
        {
            byte[] byteArray = fileEntry.GetFileData();
            if (byteArray == null)
                return;
            var extension = Path.GetExtension(fileEntry.Filename).ToLower();
            List<string> editExtensions = new List<string>() { ".txt", ".json", ".log", ".png" };
            // Example: a 500 KB ".LOG" file matches after lowercasing and opens in the dialog; a 3
            // MB ".log" or a ".csv" of any size is downloaded instead.
            if (editExtensions.Contains(extension) && fileEntry.Size < 2000000)
            {
                try
                {
                    // PNG data goes to the dialog as base64, while the other types are decoded as
                    // UTF-8 text.
                    string body = extension == ".png" ? byteArray.ToBase64String() : Encoding.UTF8.GetString(byteArray);
                    var dialog = _dialogService.Show<LogReportDialog>(fileEntry.Filename, new DialogParameters { { "Filename", fileEntry.Filename }, { "Body", body } }, new DialogOptions { FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true });
                    // Awaiting the result keeps the handler running until the dialog closes; the
                    // result is not used.
                    var result = await dialog.Result;
                    return;
                }
                catch (Exception e)
                {
                    // A dialog failure is reported and the method returns, so it does not fall
                    // back to downloading.
                    _notificationService.ShowError(e);
                    return;
                }
            }
            //Fallback to downloading the file if no text editor/viewer is available, or if the file is too big to view
            DownloadFile(fileEntry.Filename, byteArray);
            await Task.CompletedTask;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Opens the trace dialog for one HAR entry and waits until it closes; an entry without an
    /// archive shows nothing.
    /// </summary>
    private async Task ShowHarLogDetails(IArchiveLogHarEntry harEntry)
    {
        try
        {
            HttpArchive httpTrace = harEntry.GetHttpArchive();
            if (httpTrace == null)
                return;
            try
            {
                var dialog = _dialogService.Show<HarLogDialog>("Http Trace", new DialogParameters { { "HttpArchiveEntry", httpTrace } }, new DialogOptions { FullWidth = true, BackdropClick = true, CloseOnEscapeKey = true });
                var result = await dialog.Result;
                return;
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
            await Task.CompletedTask;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Saves a single entry's archive with the same JSON settings and file name as the merged
    /// download; nothing is saved if the entry has no archive.
    /// </summary>
    private Task DownloadHarFile(IArchiveLogHarEntry harEntry)
    {
        try
        {
            HttpArchive httpArchive = harEntry.GetHttpArchive();
            if (httpArchive == null)
                return Task.CompletedTask;

            string json = JsonConvert.SerializeObject(httpArchive, new JsonSerializerSettings()
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            var byteArray = Encoding.UTF8.GetBytes(json);
            FileExporter.Save(JsRuntime, byteArray, "application/json", "archive.har");
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The MIME type is looked up from the file name. Export errors are reported here, so callers'
    /// catch blocks never see them.
    /// </summary>
    private void DownloadFile(string filename, byte[] byteArray)
    {
        try
        {
            var contentType = ContentTypeUtil.Instance.GetMimeType(filename);
            FileExporter.Save(JsRuntime, byteArray, contentType, filename);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Tree view bound to TreeHierarchy in single selection mode. Selection and expansion are bound
    /// in both directions by hand: the callbacks store the collections the tree reports, and the
    /// next render passes them back.
    /// </summary>
    private void BuildNavigationTree(RenderTreeBuilder tree)
    {
        tree.OpenElement(0, "div");
        tree.AddAttribute(1, "class", "diagnostics-tree-container");
        tree.OpenComponent<TelerikTreeView>(2);
        tree.AddAttribute(3, "Data", TreeHierarchy);
        tree.AddAttribute(4, "SelectedItems", TreeSelection);
        tree.AddAttribute(5, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, OnSelectedItemsChanged));
        tree.AddAttribute(6, "SelectionMode", TreeViewSelectionMode.Single);
        tree.AddAttribute(7, "Size", "md");
        tree.AddAttribute(8, "Class", "navigation-tree navigation-tree-selector");
        tree.AddAttribute(9, "ExpandedItems", TreeExpansion);
        // Storing the expanded set lets a re-render keep the nodes the user opened instead of
        // resetting them.
        tree.AddAttribute(10, "ExpandedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, expanded => { TreeExpansion = expanded; }));
        tree.AddAttribute(11, "TreeViewBindings", (RenderFragment)(bindings =>
        {
            bindings.OpenComponent<TreeViewBinding>(12);
            // This binding tells the tree to read child nodes from each item's Children property.
            bindings.AddAttribute(13, "ItemsField", "Children");
            bindings.CloseComponent();

            bindings.OpenComponent<TreeViewBinding>(14);
            bindings.AddAttribute(15, "ItemTemplate", (RenderFragment<object>)(item => node =>
            {
                // Every node comes from OnInitializedAsync as a JobLogNavigation, so the cast
                // gives the node's name for the label.
                var navigation = item as JobLogNavigation;
                node.OpenElement(16, "span");
                node.AddAttribute(17, "class", "k-treeview-leaf-text");
                node.AddMarkupContent(18, "<span class=\"fa far fa-file\"></span> ");
                node.AddContent(19, navigation.Name);
                node.CloseElement();
            }));
            bindings.CloseComponent();
        }));
        tree.CloseComponent();
        tree.CloseElement();
    }

    /// <summary>
    /// Each tab is built inside its own region so each builder method can number its frames from 0
    /// without clashing with the others.
    /// </summary>
    private void BuildTabs(RenderTreeBuilder tabs)
    {
        tabs.OpenComponent<TelerikTabStrip>(0);
        tabs.AddAttribute(1, "Height", "100%");
        tabs.AddAttribute(2, "Width", "100%");
        tabs.AddAttribute(3, "Class", "diagnostics-tab-view");
        tabs.AddAttribute(4, "ChildContent", (RenderFragment)(strip =>
        {
            strip.OpenRegion(5);
            BuildLogTab(strip);
            strip.CloseRegion();

            strip.OpenRegion(6);
            BuildAttachmentsTab(strip);
            strip.CloseRegion();

            strip.OpenRegion(7);
            BuildTraceTab(strip);
            strip.CloseRegion();
        }));
        tabs.CloseComponent();
    }

    /// <summary>
    /// The tab is shown only when the cut log list has entries. The header shows the active log
    /// name, a chooser caret when report paths exist, an expand button while the list is cut, and a
    /// download button.
    /// </summary>
    private void BuildLogTab(RenderTreeBuilder strip)
    {
        strip.OpenComponent<TabStripTab>(0);
        strip.AddAttribute(1, "Title", "Log");
        strip.AddAttribute(2, "Visible", LogEntriesFiltered.Any());
        strip.AddAttribute(3, "HeaderTemplate", (RenderFragment)(header =>
        {
            header.AddMarkupContent(4, "<i class=\"fa far fa-file-lines\"></i> ");
            header.OpenElement(5, "strong");
            header.AddContent(6, LogFileName);
            header.CloseElement();
            if (RuntimeJobLogPaths.Any())
            {
                header.OpenElement(7, "span");
                header.AddAttribute(8, "class", "log-file-chooser");
                header.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenu));
                header.AddMarkupContent(10, "<i class=\"fa fas fa-caret-down\"></i>");
                header.CloseElement();
            }
            if (!ShowFullLog)
            {
                header.OpenElement(11, "span");
                header.AddAttribute(12, "class", "log-file-chooser");
                header.AddAttribute(13, "title", "Show Full Log");
                header.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoShowFullLog));
                header.AddMarkupContent(15, "<i class=\"fa fas fa-arrows-from-line\"></i>");
                header.CloseElement();
            }
            header.OpenElement(16, "span");
            header.AddAttribute(17, "class", "log-file-chooser");
            header.AddAttribute(18, "title", "Download Log");
            header.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadActiveLog));
            header.AddMarkupContent(20, "<i class=\"fa fas fa-download\"></i>");
            header.CloseElement();
        }));
        strip.AddAttribute(21, "Content", (RenderFragment)(body =>
        {
            body.OpenElement(22, "div");
            body.AddAttribute(23, "class", "log-entry-container");
            body.OpenComponent<TelerikListView<IArchiveLogMessageEntry>>(24);
            body.AddAttribute(25, "Data", LogEntriesFiltered);
            body.AddAttribute(26, "Class", "log-entry-listview");
            body.AddAttribute(27, "Template", (RenderFragment<IArchiveLogMessageEntry>)(entry => row =>
            {
                row.OpenElement(28, "div");
                // The row's CSS class comes from the lowercased level, e.g. level "Error" gives
                // "log-type-error".
                row.AddAttribute(29, "class", "log-entry-row log-type-" + entry.LogLevel.ToLower());
                row.OpenElement(30, "span");
                row.AddAttribute(31, "class", "log-line-number");
                row.AddContent(32, entry.EntryId);
                row.CloseElement();
                row.OpenElement(33, "span");
                row.AddAttribute(34, "class", "log-timestamp");
                row.AddContent(35, entry.DateCreated.ToString("MM/dd/yyyy HH:mm:ss.ff"));
                row.CloseElement();
                row.OpenElement(36, "span");
                row.AddAttribute(37, "class", "log-elapsed");
                // The hh format gives only the hours part of the TimeSpan, so an offset of 25
                // hours shows as 01:00:00.
                row.AddContent(38, (entry.DateCreated - LogEntriesStart).ToString(@"hh\:mm\:ss"));
                row.CloseElement();
                row.OpenElement(39, "span");
                row.AddAttribute(40, "class", "log-message");
                row.AddContent(41, entry.Message);
                row.CloseElement();
                row.CloseElement();
                // The error block is added after the row's div closes, so it renders as a sibling
                // below the row.
                if (!string.IsNullOrEmpty(entry.ErrorMessage))
                {
                    row.OpenElement(42, "div");
                    row.AddAttribute(43, "class", "log-entry-exception");
                    row.OpenElement(44, "div");
                    row.AddAttribute(45, "class", "log-error");
                    row.AddContent(46, entry.ErrorMessage);
                    row.CloseElement();
                    row.OpenElement(47, "div");
                    row.AddAttribute(48, "class", "log-trace");
                    row.AddContent(49, entry.ErrorDetails);
                    row.CloseElement();
                    row.CloseElement();
                }
            }));
            body.CloseComponent();
            body.CloseElement();
        }));
        strip.CloseComponent();
    }

    /// <summary>
    /// The tab is shown when any file entries are loaded; the grid offers a filter menu, sorting
    /// and column resizing over them.
    /// </summary>
    private void BuildAttachmentsTab(RenderTreeBuilder strip)
    {
        strip.OpenComponent<TabStripTab>(0);
        strip.AddAttribute(1, "Title", "Attachments");
        strip.AddAttribute(2, "Visible", FileEntries.Any());
        strip.AddAttribute(3, "HeaderTemplate", (RenderFragment)(header =>
        {
            header.AddMarkupContent(4, "<i class=\"fa far fa-paperclip\"></i> ");
            header.AddMarkupContent(5, "<strong>Attachments</strong>");
        }));
        strip.AddAttribute(6, "Content", (RenderFragment)(body =>
        {
            body.OpenElement(7, "div");
            body.AddAttribute(8, "class", "file-entry-container");
            body.OpenComponent<TelerikGrid<IArchiveLogFileEntry>>(9);
            body.AddAttribute(10, "Data", FileEntries);
            body.AddAttribute(11, "FilterMode", GridFilterMode.FilterMenu);
            body.AddAttribute(12, "Sortable", true);
            body.AddAttribute(13, "Resizable", true);
            body.AddAttribute(14, "Class", "file-entry-grid");
            body.AddAttribute(15, "GridColumns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridColumn>(16);
                columns.AddAttribute(17, "Field", "DateCreated");
                columns.AddAttribute(18, "Title", "Timestamp");
                columns.AddAttribute(19, "Width", "160px");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(20);
                columns.AddAttribute(21, "Field", "Path");
                columns.AddAttribute(22, "Title", "Path");
                columns.AddAttribute(23, "Width", "260px");
                columns.AddAttribute(24, "FilterMenuType", FilterMenuType.CheckBoxList);
                columns.AddAttribute(25, "Template", (RenderFragment<object>)(item => cell =>
                {
                    // Shows the entry path with the selected path and a following slash removed,
                    // e.g. selected "A" and entry path "A/RuntimeReports/R1" show
                    // "RuntimeReports/R1".
                    cell.AddContent(26, (item as IArchiveLogFileEntry).Path.Replace(SelectedJobLogNavigationItem.Path + "/", ""));
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(27);
                columns.AddAttribute(28, "Field", "Filename");
                columns.AddAttribute(29, "Title", "Filename");
                columns.AddAttribute(30, "Template", (RenderFragment<object>)(item => cell =>
                {
                    var fileEntry = item as IArchiveLogFileEntry;
                    cell.OpenComponent<TelerikButton>(31);
                    cell.AddAttribute(32, "FillMode", "link");
                    // Clicking the file name does the same as the details command button in the
                    // last column.
                    cell.AddAttribute(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowFileLogDetails(fileEntry)));
                    cell.AddAttribute(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, fileEntry.Filename)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(36);
                columns.AddAttribute(37, "Field", "Size");
                columns.AddAttribute(38, "Title", "Size");
                columns.AddAttribute(39, "Width", "150px");
                columns.AddAttribute(40, "Template", (RenderFragment<object>)(item => cell =>
                {
                    // Size is cast to long for the byte formatter.
                    cell.AddContent(41, Utility.ConvertBytesToHumanReadable((long)(item as IArchiveLogFileEntry).Size));
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridCommandColumn>(42);
                columns.AddAttribute(43, "ChildContent", (RenderFragment<object>)(item => commands =>
                {
                    commands.OpenComponent<GridCommandButton>(44);
                    commands.AddAttribute(45, "FillMode", "flat");
                    commands.AddAttribute(46, "Command", "details");
                    commands.AddAttribute(47, "Title", "Show Details");
                    commands.AddAttribute(48, "Icon", "far fa fa-info-circle");
                    commands.AddAttribute(49, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => ShowFileLogDetails(item as IArchiveLogFileEntry)));
                    commands.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            body.CloseComponent();
            body.CloseElement();
        }));
        strip.CloseComponent();
    }

    /// <summary>
    /// The tab is shown when the cut trace list has entries, which after a tree selection is the
    /// case only for the root node. The header download merges every HAR entry, while the row
    /// buttons act on one entry.
    /// </summary>
    private void BuildTraceTab(RenderTreeBuilder strip)
    {
        strip.OpenComponent<TabStripTab>(0);
        strip.AddAttribute(1, "Title", "Trace");
        strip.AddAttribute(2, "Visible", TraceEntriesFiltered.Any());
        strip.AddAttribute(3, "HeaderTemplate", (RenderFragment)(header =>
        {
            header.AddMarkupContent(4, "<i class=\"fa far fa-chart-network\"></i> ");
            header.AddMarkupContent(5, "<strong>Trace</strong>");
            if (!ShowFullHarLog)
            {
                header.OpenElement(6, "span");
                header.AddAttribute(7, "class", "log-file-chooser");
                header.AddAttribute(8, "title", "Show Full Log");
                header.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoShowFullHarLog));
                header.AddMarkupContent(10, "<i class=\"fa fas fa-arrows-from-line\"></i>");
                header.CloseElement();
            }
            header.OpenElement(11, "span");
            header.AddAttribute(12, "class", "log-file-chooser");
            header.AddAttribute(13, "title", "Download HTTP Trace");
            // The lambda chooses the parameterless DownloadHarFile overload, which reads all HAR
            // entries from the database.
            header.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadHarFile()));
            header.AddMarkupContent(15, "<i class=\"fa fas fa-download\"></i>");
            header.CloseElement();
        }));
        strip.AddAttribute(16, "Content", (RenderFragment)(body =>
        {
            body.OpenElement(17, "div");
            body.AddAttribute(18, "class", "file-entry-container");
            body.OpenComponent<TelerikGrid<IArchiveLogHarEntry>>(19);
            body.AddAttribute(20, "Data", TraceEntriesFiltered);
            body.AddAttribute(21, "FilterMode", GridFilterMode.FilterMenu);
            body.AddAttribute(22, "Sortable", true);
            body.AddAttribute(23, "Resizable", true);
            body.AddAttribute(24, "Class", "file-entry-grid");
            body.AddAttribute(25, "GridColumns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridColumn>(26);
                columns.AddAttribute(27, "Field", "DateCreated");
                columns.AddAttribute(28, "Title", "Timestamp");
                columns.AddAttribute(29, "Width", "170px");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(30);
                columns.AddAttribute(31, "Field", "ThreadId");
                columns.AddAttribute(32, "Title", "Thread");
                columns.AddAttribute(33, "Width", "85px");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(34);
                columns.AddAttribute(35, "Field", "HarLoggerName");
                columns.AddAttribute(36, "Title", "Logger");
                columns.AddAttribute(37, "Width", "150px");
                columns.AddAttribute(38, "FilterMenuType", FilterMenuType.CheckBoxList);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(39);
                columns.AddAttribute(40, "Field", "Method");
                columns.AddAttribute(41, "Title", "Method");
                columns.AddAttribute(42, "Width", "100px");
                columns.AddAttribute(43, "FilterMenuType", FilterMenuType.CheckBoxList);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(44);
                columns.AddAttribute(45, "Field", "ResponseStatusMessage");
                columns.AddAttribute(46, "Title", "Status");
                columns.AddAttribute(47, "Width", "150px");
                columns.AddAttribute(48, "FilterMenuType", FilterMenuType.CheckBoxList);
                columns.AddAttribute(49, "Template", (RenderFragment<object>)(item => cell =>
                {
                    var harEntry = item as IArchiveLogHarEntry;
                    cell.OpenElement(50, "span");
                    // The tooltip shows the numeric status code, while the cell text and its
                    // checkbox filter use the status message.
                    cell.AddAttribute(51, "title", "Status Code: " + harEntry.ResponseStatusCode.ToString());
                    cell.AddContent(52, harEntry.ResponseStatusMessage);
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(53);
                columns.AddAttribute(54, "Field", "ResponseSize");
                columns.AddAttribute(55, "Title", "Size");
                columns.AddAttribute(56, "Width", "150px");
                columns.AddAttribute(57, "Template", (RenderFragment<object>)(item => cell =>
                {
                    cell.AddContent(58, Utility.ConvertBytesToHumanReadable((item as IArchiveLogHarEntry).ResponseSize));
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(59);
                columns.AddAttribute(60, "Field", "Url");
                columns.AddAttribute(61, "Title", "Url");
                columns.AddAttribute(62, "Template", (RenderFragment<object>)(item => cell =>
                {
                    var harEntry = item as IArchiveLogHarEntry;
                    cell.OpenComponent<TelerikButton>(63);
                    cell.AddAttribute(64, "FillMode", "link");
                    cell.AddAttribute(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHarLogDetails(harEntry)));
                    cell.AddAttribute(66, "ChildContent", (RenderFragment)(label => label.AddContent(67, harEntry.Url)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                // Both command buttons use the "details" command name; they are told apart only by
                // their OnClick handlers: one opens the trace dialog, the other downloads that
                // entry as a HAR file.
                columns.OpenComponent<GridCommandColumn>(68);
                columns.AddAttribute(69, "ChildContent", (RenderFragment<object>)(item => commands =>
                {
                    commands.OpenComponent<GridCommandButton>(70);
                    commands.AddAttribute(71, "FillMode", "flat");
                    commands.AddAttribute(72, "Command", "details");
                    commands.AddAttribute(73, "Title", "Show Details");
                    commands.AddAttribute(74, "Icon", "far fa fa-info-circle");
                    commands.AddAttribute(75, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => ShowHarLogDetails(item as IArchiveLogHarEntry)));
                    commands.CloseComponent();

                    commands.OpenComponent<GridCommandButton>(76);
                    commands.AddAttribute(77, "FillMode", "flat");
                    commands.AddAttribute(78, "Command", "details");
                    commands.AddAttribute(79, "Title", "Download Har Log");
                    commands.AddAttribute(80, "Icon", "far fa fa-cloud-download");
                    commands.AddAttribute(81, "OnClick", EventCallback.Factory.Create<GridCommandEventArgs>(this, () => DownloadHarFile(item as IArchiveLogHarEntry)));
                    commands.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            body.CloseComponent();
            body.CloseElement();
        }));
        strip.CloseComponent();
    }
}
