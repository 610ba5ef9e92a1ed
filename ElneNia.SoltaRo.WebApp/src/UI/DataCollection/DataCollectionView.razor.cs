/*
 * Renders the campaign browser: a folder tree of data collection campaigns with search,
 * breadcrumbs, per-row actions and a cut/copy/paste clipboard. It also swaps the whole page for a
 * campaign's design view or dashboard view. The render tree is built by hand in BuildRenderTree
 * and its helpers, which read the shared tree state: TreeHierarchy, TreeActiveFolder,
 * TreeSearchFilter and the clipboard lists. User actions call the injected services, and the tree
 * is rebuilt from scratch in LoadTree whenever the repository raises OnNavigationUpdated. That
 * event is subscribed in OnInitializedAsync and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.Common.Model;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Telerik.Blazor.Components;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection;

/// <summary>
/// Holds browser state between renders; which of the two campaign ids is set decides whether the
/// browser, the design view or the dashboard is rendered.
/// </summary>
public class DataCollectionView : ComponentBase, IDisposable
{
    [Inject] private IUserEditContributionProjectService _userEditContributionProjectService { get; set; }
    [Inject] private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }
    [Inject] private IDatabaseRepositoryServiceRw _databaseRepositoryService { get; set; }
    [Inject] private IDataCollectionDatabaseServiceRw DataCollectionDatabaseServiceRw { get; set; } 
    [Inject] private IUserNotifyService _notificationService { get; set; }
    
    /// <summary>
    /// Text the list is filtered by; when non-empty, the list searches the whole hierarchy instead
    /// of showing the active folder.
    /// </summary>
    public string TreeSearchFilter { get; set; }
    /// <summary>
    /// Folder whose children are listed; null means the root level.
    /// </summary>
    public NavigationViewModel TreeActiveFolder { get; set; }
    /// <summary>
    /// Recomputed on every read, so each use sees the current filter and folder.
    /// </summary>
    public List<NavigationViewModel> TreeList => GetTreeList();
    /// <summary>
    /// Root-level nodes, each holding its children in Items; replaced with new objects on every
    /// LoadTree.
    /// </summary>
    public List<NavigationViewModel> TreeHierarchy { get; set; } = new List<NavigationViewModel>();
    /// <summary>
    /// Built anew on each read from the rows now shown, so rows hidden by the filter or by
    /// navigation never count as selected here.
    /// </summary>
    public List<NavigationViewModel> TreeSelection => TreeList.Where(x => x.IsSelected).ToList();
    
    /// <summary>
    /// Storage metadata for campaign jobs, used only to show each campaign's last-modified time.
    /// </summary>
    public List<StorageItem> JobListMetadata { get; set; } = new List<StorageItem>();
    
    /// <summary>
    /// Rebuilt by OnNavigateTree: Root first, then the active folder's ancestors, then the folder
    /// itself.
    /// </summary>
    public List<BreadcrumbNavigationItem> BreadCrumbItems = new List<BreadcrumbNavigationItem>();
    
    /// <summary>
    /// When set, the design view is shown; it wins over the dashboard id if both are set, because
    /// BuildRenderTree tests it first.
    /// </summary>
    public string _editCampaignId { get; set; }
    public string _dashboardCampaignId { get; set; }
    /// <summary>
    /// Name passed to whichever campaign view is open; set together with the id.
    /// </summary>
    public string _campaignName { get; set; }
    
    /// <summary>
    /// Clipboard lists: each cut or copy empties the other list, so paste acts on only one kind.
    /// </summary>
    public List<NavigationViewModel> CutItem { get; set; } = new List<NavigationViewModel>();
    public List<NavigationViewModel> CopyItem { get; set; } = new List<NavigationViewModel>();

    /// <summary>
    /// Reading checks every shown row; setting marks every shown row. With no rows shown, All
    /// returns true, so the header box reads as checked.
    /// </summary>
    public bool IsAllSelected
    {
        get => TreeList.All(x => x.IsSelected);
        set => TreeList.ForEach(x => x.IsSelected = value);
    }

    /// <summary>
    /// True when at least one but not every shown row is selected. It is computed, so its setter
    /// drops writes and exists only so the checkbox callback can assign it.
    /// </summary>
    public bool IsSomeSelected
    {
        get => !IsAllSelected && TreeList.Any(x => x.IsSelected);
        set {}
    }

    /// <summary>
    /// Wraps all content in the Error component; the three branches use distinct sequence numbers
    /// so the diff can tell which view is present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            if (_editCampaignId == null && _dashboardCampaignId == null)
            {
                // The region gives BuildBrowser its own sequence-number space, so its numbers can
                // start at 0 without clashing with this method's.
                content.OpenRegion(2);
                BuildBrowser(content);
                content.CloseRegion();
            }
            else if (_editCampaignId != null)
            {
                content.OpenComponent<ProjectDesignView>(3);
                content.AddAttribute(4, "CampaignId", _editCampaignId);
                content.AddAttribute(5, "CampaignName", _campaignName);
                content.AddAttribute(6, "CloseProject", (Action)CloseProject);
                content.AddAttribute(7, "SwitchToDashboard", (Action)SwitchToDashboard);
                content.CloseComponent();
            }
            else if (_dashboardCampaignId != null)
            {
                content.OpenComponent<ProjectDashboardView>(8);
                content.AddAttribute(9, "CampaignId", _dashboardCampaignId);
                content.AddAttribute(10, "CampaignName", _campaignName);
                content.AddAttribute(11, "CloseProject", (Action)CloseProject);
                content.AddAttribute(12, "SwitchToEdit", (Action)SwitchToEdit);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the header with create buttons, the search box, the breadcrumb and bulk actions,
    /// then the item list. Each row template calls back into the row builders below.
    /// </summary>
    private void BuildBrowser(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "data-collection-browse");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "data-collection-header");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "browse-header");
        builder.AddMarkupContent(6, "<div class=\"header-title\">Contribution Campaigns</div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "header-actions");
        // Both buttons go through NewItem, which prompts for a name and creates the item in the
        // active folder.
        AddHeaderButton(builder, 9, "New Folder", () => NewItem(DatabaseModelTypeEnumRw.Folder));
        AddHeaderButton(builder, 10, "New Campaign", () => NewItem(DatabaseModelTypeEnumRw.File));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "browse-search-container");
        builder.OpenComponent<TelerikTextBox>(13);
        builder.AddAttribute(14, "Value", TreeSearchFilter);
        builder.AddAttribute(15, "Placeholder", "Search...");
        // ValueChanged only fires after typing pauses for 800 ms, so the list is not filtered on
        // every keystroke.
        builder.AddAttribute(16, "DebounceDelay", 800);
        builder.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<string>(this, SetSearchFilter));
        builder.AddAttribute(18, "Rounded", "full");
        builder.AddAttribute(19, "FillMode", "outline");
        builder.AddAttribute(20, "TextBoxPrefixTemplate", (RenderFragment)(prefix =>
            prefix.AddMarkupContent(0, "<i class=\"prefix-icon fa far fa-magnifying-glass\"></i>")));
        builder.AddAttribute(21, "TextBoxSuffixTemplate", (RenderFragment)(suffix =>
        {
            suffix.OpenElement(0, "i");
            suffix.AddAttribute(1, "class", "clear-button fa far fa-xmark");
            // Assigns the field directly rather than through SetSearchFilter; the event callback's
            // re-render then shows the unfiltered list.
            suffix.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { TreeSearchFilter = string.Empty; }));
            suffix.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "browser-actions-bar");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "browser-breadcrumb");
        builder.OpenComponent<TelerikBreadcrumb<BreadcrumbNavigationItem>>(26);
        builder.AddAttribute(27, "Data", BreadCrumbItems);
        builder.AddAttribute(28, "CollapseMode", Telerik.Blazor.BreadcrumbCollapseMode.None);
        // The Root crumb carries a null NavigationItem, so clicking it navigates to the root
        // level.
        builder.AddAttribute(29, "OnItemClick", EventCallback.Factory.Create<BreadcrumbItemClickEventArgs>(this,
            args => OnNavigateTree((args.Item as BreadcrumbNavigationItem)?.NavigationItem)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "browser-bulk-actions");
        // Cut, Copy and Delete need at least one selected row; Paste needs something on the
        // clipboard.
        AddBulkButton(builder, 32, TreeSelection.Count > 0, "Cut", "fa-scissors", OnBulkCut);
        AddBulkButton(builder, 33, TreeSelection.Count > 0, "Copy", "fa-copy", OnBulkCopy);
        // Passing null makes OnPaste target the active folder, or the root when none is open.
        AddBulkButton(builder, 34, CutItem.Any() || CopyItem.Any(), "Paste", "fa-paste", () => OnPaste(null));
        builder.AddMarkupContent(35, "<div class=\"k-separator-vertical\"></div>");
        AddBulkButton(builder, 36, TreeSelection.Count > 0, "Delete", "fa-trash", OnBulkDelete);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "browser-items");
        builder.OpenComponent<TelerikListView<NavigationViewModel>>(39);
        // TreeList is read here once per render, so the list shows the filtered or folder view as
        // of this render.
        builder.AddAttribute(40, "Data", TreeList);
        builder.AddAttribute(41, "Pageable", false);
        builder.AddAttribute(42, "PageSize", 20);
        builder.AddAttribute(43, "HeaderTemplate", (RenderFragment)BuildTreeHeader);
        // Folder rows get navigation and folder actions; every other type is drawn as a campaign
        // row. Regions 0 and 1 keep the two layouts apart when diffing.
        builder.AddAttribute(44, "Template", (RenderFragment<NavigationViewModel>)(context => row =>
        {
            if (context.Type == DatabaseModelTypeEnumRw.Folder)
            {
                row.OpenRegion(0);
                BuildFolderRow(row, context);
                row.CloseRegion();
            }
            else
            {
                row.OpenRegion(1);
                BuildCampaignRow(row, context);
                row.CloseRegion();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each button is wrapped in a region keyed by the caller's sequence number, so two calls at
    /// numbers 9 and 10 do not collide inside.
    /// </summary>
    private void AddHeaderButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddAttribute(1, "Class", "header-button");
        builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "Rounded", "full");
        builder.AddAttribute(4, "FillMode", "outline");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same region scheme as AddHeaderButton; enabled is evaluated by the caller at render time, so
    /// button state follows the selection on the next render.
    /// </summary>
    private void AddBulkButton(RenderTreeBuilder builder, int sequence, bool enabled, string title, string icon, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddAttribute(1, "Enabled", enabled);
        builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "FillMode", "flat");
        builder.AddAttribute(4, "Title", title);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(0, $"<i class=\"fa far {icon}\"></i>")));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The header checkbox reflects all-selected, and it shows indeterminate when only some rows
    /// are selected. Its ValueChanged selects or clears every shown row.
    /// </summary>
    private void BuildTreeHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tree-checkbox");
        builder.OpenComponent<TelerikCheckBox<bool>>(4);
        builder.AddAttribute(5, "Size", "lg");
        builder.AddAttribute(6, "Value", IsAllSelected);
        builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { IsAllSelected = value; }));
        builder.AddAttribute(8, "ValueExpression", (Expression<Func<bool>>)(() => IsAllSelected));
        builder.AddAttribute(9, "Indeterminate", IsSomeSelected);
        // The write goes to a setter that discards it; the next render recomputes the
        // indeterminate state from the rows.
        builder.AddAttribute(10, "IndeterminateChanged", EventCallback.Factory.Create<bool>(this, value => { IsSomeSelected = value; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "<div class=\"tree-name\">Name</div>");
        builder.AddMarkupContent(12, "<div class=\"tree-status\">Status</div>");
        builder.AddMarkupContent(13, "<div class=\"tree-folder\">Folder</div>");
        builder.AddMarkupContent(14, "<div class=\"tree-actions\">Actions</div>");
        builder.CloseElement();
    }

    /// <summary>
    /// Binds straight to the row's IsSelected, which is what TreeSelection and the header checkbox
    /// read back.
    /// </summary>
    private void AddSelectionCheckBox(RenderTreeBuilder builder, int sequence, NavigationViewModel context)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-checkbox");
        builder.OpenComponent<TelerikCheckBox<bool>>(2);
        builder.AddAttribute(3, "Size", "lg");
        builder.AddAttribute(4, "Value", context.IsSelected);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { context.IsSelected = value; }));
        builder.AddAttribute(6, "ValueExpression", (Expression<Func<bool>>)(() => context.IsSelected));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Clicking the folder name opens the folder via OnNavigateTree. The Folder column shows the
    /// parent's name, and is empty at root level because Parent is null there.
    /// </summary>
    private void BuildFolderRow(RenderTreeBuilder builder, NavigationViewModel context)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-body");
        AddSelectionCheckBox(builder, 2, context);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tree-name");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tree-name-link");
        builder.AddMarkupContent(7, "<i class=\"fa far fa-folder\"></i>");
        builder.OpenComponent<TelerikButton>(8);
        builder.AddAttribute(9, "Title", context.Name);
        builder.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigateTree(context)));
        builder.AddAttribute(11, "FillMode", "link");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content => content.AddContent(0, context.Name)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "<div class=\"tree-status\"></div>");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "tree-folder");
        builder.AddContent(16, context.Parent?.Name);
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "tree-actions");
        // Folder actions have no Rename or Duplicate. Paste here drops the clipboard into this
        // folder, not the active one.
        AddActionsDropDown(builder, 19, items =>
        {
            AddDropDownItem(items, 0, "Cut", () => OnCut(context));
            AddDropDownItem(items, 1, "Copy", () => OnCopy(context));
            AddDropDownItem(items, 2, "Paste", () => OnPaste(context));
            AddDropDownSeparator(items, 3);
            AddDropDownItem(items, 4, "Delete", () => OnDelete(context));
        });
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Clicking the name opens the design view; the Dashboard button and menu open the dashboard.
    /// The status badge comes from a project lookup.
    /// </summary>
    private void BuildCampaignRow(RenderTreeBuilder builder, NavigationViewModel context)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tree-body");
        AddSelectionCheckBox(builder, 2, context);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tree-name");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tree-name-link");
        builder.AddMarkupContent(7, "<i class=\"fa far fa-money-check-pen\"></i>");
        builder.OpenComponent<TelerikButton>(8);
        builder.AddAttribute(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditItem(context)));
        builder.AddAttribute(10, "FillMode", "link");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, context.Name)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "tree-name-modified");
        builder.AddMarkupContent(14, "Last edited: ");
        // Empty for campaigns without matching job metadata; see GetModifiedTime.
        builder.AddContent(15, GetModifiedTime(context));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "tree-status");
        // The lookup runs on every render of every campaign row.
        var project = _dataCollectionRepositoryService.GetProject(context.Id);
        // Only the three listed statuses get a badge; any other value yields null, and the status
        // cell is left empty.
        var badgeClass = project.ProjectStatus switch
        {
            ProjectStatusTypeEnum.Running => "status-running k-badge k-badge-solid k-badge-solid-success k-badge-md k-rounded-md",
            ProjectStatusTypeEnum.Paused => "status-paused k-badge k-badge-solid k-badge-solid-warning k-badge-md k-rounded-md",
            ProjectStatusTypeEnum.Stopped => "status-stopped k-badge k-badge-solid k-badge-solid-info k-badge-md k-rounded-md",
            _ => null
        };
        if (badgeClass != null)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", badgeClass);
            // Adding the enum value renders its name, for example Running.
            builder.AddContent(20, project.ProjectStatus);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "tree-folder");
        builder.AddContent(23, context.Parent?.Name);
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "tree-actions");
        builder.OpenComponent<TelerikButton>(26);
        builder.AddAttribute(27, "Class", "campaign-button");
        builder.AddAttribute(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnViewDashboard(context)));
        builder.AddAttribute(29, "Rounded", "full");
        builder.AddAttribute(30, "FillMode", "outline");
        builder.AddAttribute(31, "Size", "md");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Dashboard")));
        builder.CloseComponent();
        AddActionsDropDown(builder, 33, items =>
        {
            AddDropDownItem(items, 0, "View Dashboard", () => OnViewDashboard(context));
            AddDropDownItem(items, 1, "Modify Campaign", () => OnEditItem(context));
            AddDropDownSeparator(items, 2);
            AddDropDownItem(items, 3, "Rename", () => OnRename(context));
            AddDropDownItem(items, 4, "Duplicate", () => OnDuplicate(context));
            AddDropDownSeparator(items, 5);
            AddDropDownItem(items, 6, "Cut", () => OnCut(context));
            AddDropDownItem(items, 7, "Copy", () => OnCopy(context));
            AddDropDownSeparator(items, 8);
            AddDropDownItem(items, 9, "Delete", () => OnDelete(context));
        });
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The caller passes the menu items as a fragment, so folder and campaign rows share one
    /// dropdown with different entries.
    /// </summary>
    private static void AddActionsDropDown(RenderTreeBuilder builder, int sequence, RenderFragment items)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikDropDownButton>(0);
        builder.AddAttribute(1, "FillMode", "outline");
        builder.AddAttribute(2, "Rounded", "full");
        builder.AddAttribute(3, "Size", "md");
        builder.AddAttribute(4, "DropDownButtonContent", (RenderFragment)(content => content.AddContent(0, "Actions")));
        builder.AddAttribute(5, "DropDownButtonItems", items);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The click handler starts the action through InvokeAsync and returns at once without awaiting
    /// it. The event callback's own re-render therefore follows that return, not the end of the
    /// action; each action reports its own errors.
    /// </summary>
    private void AddDropDownItem(RenderTreeBuilder builder, int sequence, string text, Func<Task> action)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DropDownButtonItem>(0);
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ = InvokeAsync(action); }));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Rendered as a menu item with the separator class and a dash as its text.
    /// </summary>
    private static void AddDropDownSeparator(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DropDownButtonItem>(0);
        builder.AddAttribute(1, "Class", "k-separator");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "-")));
        builder.CloseComponent();
        builder.CloseRegion();
    }
    
    /// <summary>
    /// Subscribes before the first load, so a navigation update during loading still triggers a
    /// reload. Dispose removes the handler. Any failure is shown as a notification rather than
    /// breaking the page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _databaseRepositoryService.OnNavigationUpdated += OnDatabaseRepositoryServiceOnOnNavigationUpdated;

            await LoadTree();
            // Starts at root: builds the Root crumb and clears selections.
            await OnNavigateTree(null);
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// The event may arrive outside the renderer's context, so the reload is marshalled with
    /// InvokeAsync. The returned task is discarded, and errors are caught inside it.
    /// </summary>
    private void OnDatabaseRepositoryServiceOnOnNavigationUpdated(bool refresh)
    {
        _ = InvokeAsync(async () =>
        {
            try
            {
                await LoadTree();
            }
            catch (Exception exception )
            {
                _notificationService.ShowError(exception);
            }
        });
    }

    /// <summary>
    /// Rebuilds the hierarchy from the database service as new view-model objects, so every
    /// IsSelected flag is reset. The active folder is kept by id and looked up again in the new
    /// tree.
    /// </summary>
    private async Task LoadTree()
    {
        // Captured before TreeHierarchy is replaced, because the old folder object is not part of
        // the new tree.
        var currentFolder = TreeActiveFolder?.Id;

        JobListMetadata = _databaseRepositoryService.GetJobsMetadata(JobTypeEnum.DataCollectionCampaign);
        TreeHierarchy = DataCollectionDatabaseServiceRw.GetNavigationHierarchy().Select(x => new NavigationViewModel(x)).ToList();
        if (currentFolder != null)
        {
            // If the folder no longer exists, FirstOrDefault yields null and the view falls back
            // to root.
            TreeActiveFolder = TreeHierarchy.Flatten(x => x.Items).FirstOrDefault(x => x.Id == currentFolder);
        }
        // Uses InvokeAsync so the re-render is dispatched correctly when LoadTree runs from the
        // service event.
        await InvokeAsync(StateHasChanged);
    }
    
    /// <summary>
    /// A non-empty filter searches every node at every depth, case-insensitively: with filter
    /// "ann", a campaign named "Annual" in any subfolder is listed. With no filter, the active
    /// folder's children are listed, or the root list when no folder is open.
    /// </summary>
    private List<NavigationViewModel> GetTreeList()
    {
        if (!string.IsNullOrEmpty(TreeSearchFilter))
        {
            return TreeHierarchy.Flatten(x => x.Items).Where(x => x.Name.Contains(TreeSearchFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        return TreeActiveFolder?.Items ?? TreeHierarchy;
    }
    
    /// <summary>
    /// Moves to a folder (null for root), clears selection across the whole tree and rebuilds the
    /// breadcrumbs. It returns a completed task so it can back an event callback.
    /// </summary>
    private Task OnNavigateTree(NavigationViewModel context)
    {
        try
        {
            // A crumb holds the folder as it was when the crumbs were built: the tree as now loaded is shown.
            TreeActiveFolder = context == null ? null : TreeHierarchy.Flatten(x => x.Items).FirstOrDefault(x => x.Id == context.Id) ?? context;
            // Clears every node, not only the shown ones, so hidden selections cannot feed a bulk
            // action after navigating.
            TreeHierarchy.Flatten(x => x.Items).ToList().ForEach(x => x.IsSelected = false);
            
            BreadCrumbItems = new List<BreadcrumbNavigationItem>
            {
                new()
                {
                    Text = "Root",
                    NavigationItem = null,
                    Icon = "breadcrumb-icon fa far fa-home"
                }
            };
            if (TreeActiveFolder != null)
            {
                // Ancestor crumbs link to their folders, and the active folder is added last as
                // its own crumb.
                TreeActiveFolder.GetAncestors(true)
                    .Select(x => new BreadcrumbNavigationItem
                    {
                        Text = x.Name,
                        NavigationItem = x,
                        Icon = "breadcrumb-icon fa far fa-folder"
                    })
                    .ToList().ForEach(BreadCrumbItems.Add);
                BreadCrumbItems.Add(new BreadcrumbNavigationItem
                {
                    Text = TreeActiveFolder.Name,
                    NavigationItem = TreeActiveFolder,
                    Icon = "breadcrumb-icon fa far fa-folder"
                });
            }
            
            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Called after the debounce; storing the text is enough, because TreeList reads it on the next
    /// render.
    /// </summary>
    private Task SetSearchFilter(string input)
    {
        try
        {
            TreeSearchFilter = input;
            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches a campaign to its job metadata by stripping ".json" from the stored name: "abc.json"
    /// matches id "abc". The time is shown in local time in the general short format; folders,
    /// missing metadata and any error give an empty string.
    /// </summary>
    private string GetModifiedTime(NavigationViewModel context)
    {
        try
        {
            if (context.Type != DatabaseModelTypeEnumRw.File)
            {
                return string.Empty;
            }
            var meta = JobListMetadata.FirstOrDefault(x => x.Name.Replace(".json", "") == context.Id);
            if (meta == null)
            {
                return string.Empty;
            }
            return meta.DateModifiedUtc.ToLocalTime().ToString("g");
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Clearing both ids makes BuildRenderTree show the browser again.
    /// </summary>
    private void CloseProject()
    {
        try
        {
            _editCampaignId = null;
            _dashboardCampaignId = null;
            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Moves the open campaign from the dashboard id to the edit id, so the same campaign opens in
    /// the design view.
    /// </summary>
    private void SwitchToEdit()
    {
        try
        {
            _editCampaignId = _dashboardCampaignId;
            _dashboardCampaignId = null;
            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// The reverse of SwitchToEdit: the campaign moves from the design view to the dashboard.
    /// </summary>
    private void SwitchToDashboard()
    {
        try
        {
            _dashboardCampaignId = _editCampaignId;
            _editCampaignId = null;
            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Only sets state; the view switches on the render that follows the click.
    /// </summary>
    private async Task OnViewDashboard(NavigationViewModel context)
    {
        try
        {
            _dashboardCampaignId = context.Id;
            _campaignName = context.Name;
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Setting the edit id makes BuildRenderTree show ProjectDesignView for this campaign.
    /// </summary>
    private async Task OnEditItem(NavigationViewModel context)
    {
        try
        {
            _editCampaignId = context.Id;
            _campaignName = context.Name;
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Puts this one item on the cut list and empties the copy list, so a later paste moves it.
    /// </summary>
    private Task OnCut(NavigationViewModel context)
    {
        try
        {
            CutItem = new List<NavigationViewModel>
            {
                context
            };
            CopyItem = new List<NavigationViewModel>();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Puts this one item on the copy list and empties the cut list, so a later paste duplicates
    /// it.
    /// </summary>
    private Task OnCopy(NavigationViewModel context)
    {
        try
        {
            CutItem = new List<NavigationViewModel>();
            CopyItem = new List<NavigationViewModel>
            {
                context
            };
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes only after confirmation. The service receives both the name and the id.
    /// </summary>
    private async Task OnDelete(NavigationViewModel context)
    {
        try
        {
            var confirm = await _notificationService.ShowConfirm("Delete", $"Are you sure you want to delete the campaign '{context.Name}' and any data collected?");
            if (!confirm)
            {
                return;
            }
            await _userEditContributionProjectService.Delete(context.Name, context.Id);
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Uses the same Move call as pasting a copy, but targets the item's own parent, so the
    /// duplicate lands beside the original.
    /// </summary>
    public async Task OnDuplicate(NavigationViewModel context)
    {
        try
        {
            await _userEditContributionProjectService.Move(context.Id, context.Parent?.Id, true);
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }
    
    /// <summary>
    /// Dispatches on type to the folder or job rename; any other type does nothing.
    /// </summary>
    public async Task OnRename(NavigationViewModel context)
    {
        try
        {
            if (context.Type == DatabaseModelTypeEnumRw.Folder)
            {
                await _userEditContributionProjectService.RenameFolder(context.Name, context.Id);
            }
            else if (context.Type == DatabaseModelTypeEnumRw.File)
            {
                await _userEditContributionProjectService.RenameJob(context.Name, context.Id);
            }
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Snapshots the current selection as the copy list and empties the cut list.
    /// </summary>
    public Task OnBulkCopy()
    {
        try
        {
            CutItem = new List<NavigationViewModel>();
            CopyItem = TreeSelection.ToList();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Snapshots the current selection as the cut list and empties the copy list.
    /// </summary>
    public Task OnBulkCut()
    {
        try
        {
            CutItem = TreeSelection.ToList();
            CopyItem = new List<NavigationViewModel>();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The confirmation text depends on the count: one item is named, several are counted. With
    /// nothing selected, no prompt is shown and nothing is deleted.
    /// </summary>
    public async Task OnBulkDelete()
    {
        try
        {
            if (TreeSelection.Count == 1)
            {
                var confirm = await _notificationService.ShowConfirm("Delete", $"Are you sure you want to delete the campaign '{TreeSelection.First().Name}' and any data collected?");
                if (!confirm)
                {
                    return;
                }
            }
            
            if (TreeSelection.Count > 1)
            {
                var confirm = await _notificationService.ShowConfirm("Delete", $"Are you sure you want to delete these {TreeSelection.Count} campaigns and any data collected?");
                if (!confirm)
                {
                    return;
                }
            }

            // TreeSelection returns a new list, so this loop iterates a snapshot taken when the
            // loop starts.
            foreach (var t in TreeSelection)
            {
                await _userEditContributionProjectService.Delete(t.Name, t.Id);
            }

            // Emptied because the clipboard may refer to items that were just deleted.
            CutItem = new List<NavigationViewModel>();
            CopyItem = new List<NavigationViewModel>();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Cut items take priority over copied ones. The target is the row's folder when pasted from a
    /// row menu, else the active folder, else root (null). The clipboard is emptied only if every
    /// call succeeds; a failure leaves it unchanged for another try.
    /// </summary>
    private async Task OnPaste(NavigationViewModel context = null)
    {
        try
        {
            if (CutItem.Any())
            {
                foreach (var t in CutItem)
                {
                    await _userEditContributionProjectService.Move(t.Id, context?.Id ?? TreeActiveFolder?.Id);
                }
            }
            else if (CopyItem.Any())
            {
                foreach (var t in CopyItem)
                {
                    // Passing true gives a copy; the cut branch omits it and moves the item.
                    await _userEditContributionProjectService.Move(t.Id, context?.Id ?? TreeActiveFolder?.Id, true);
                }
            }

            CutItem = new List<NavigationViewModel>();
            CopyItem = new List<NavigationViewModel>();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Prompts for a name, labelling campaigns "Project"; an empty or cancelled prompt creates
    /// nothing. The new item goes into the active folder, or root when none is open.
    /// </summary>
    private async  Task NewItem(DatabaseModelTypeEnumRw type)
    {
        try
        {
            string itemTypeStr = type == DatabaseModelTypeEnumRw.Folder ? "Folder" : "Project";
            var name = await _notificationService.ShowPrompt($"New {itemTypeStr}", $"{itemTypeStr} Name", "");
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            DataCollectionDatabaseServiceRw.Create(type, name, TreeActiveFolder?.Id);
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }
    
    /// <summary>
    /// Unsubscribes the handler added in OnInitializedAsync, so the service no longer calls into
    /// this disposed component.
    /// </summary>
    public void Dispose()
    {
        _databaseRepositoryService.OnNavigationUpdated -= OnDatabaseRepositoryServiceOnOnNavigationUpdated;
    }
    
    /// <summary>
    /// One breadcrumb entry: the text and icon to show, plus the folder that OnNavigateTree opens
    /// when it is clicked.
    /// </summary>
    public class BreadcrumbNavigationItem
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Null for the Root crumb; otherwise the folder object as it was when the crumbs were
        /// built.
        /// </summary>
        public NavigationViewModel NavigationItem { get; set; }
    }
}
