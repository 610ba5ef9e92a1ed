/*
 * Shows audit log entries in an administration pane: it lists the audit files the repository
 * offers, lets the user pick one, loads that file's entries and shows them in a sortable,
 * filterable Telerik tree list. The render tree is built by hand, with the content, toolbar, file
 * selector and columns each built by a separate fragment method. OnInitializedAsync must run
 * first, because it fills AuditFiles and picks the first file, which RefreshAuditData then reads
 * on every parameter set, refresh click or selection change. Each row wraps one AuditLogEntry in
 * an AuditListModel, and its details button opens a sidebar.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static.LinqExtensions;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings
{
public class AuditLogViewer : BaseAdministrationPane
{
    [Inject]
    private IAuditServiceRepository _auditServiceRepository { get; set; }
    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    /// <summary>
    /// Bound to the loader container's Visible parameter; RefreshAuditData sets it while loading
    /// and clears it in its finally block.
    /// </summary>
    public bool LoadingVisible { get; set; }

    /// <summary>
    /// Filled once in OnInitializedAsync from the repository and used as the drop-down's data.
    /// </summary>
    public IEnumerable<string> AuditFiles { get; set; }

    public string SelectedAuditFile { get; set; }

    /// <summary>
    /// Raw entries of the selected file, kept so the details sidebar gets the whole list and not
    /// just the clicked row.
    /// </summary>
    public List<AuditLogEntry> AuditData { get; set; }

    /// <summary>
    /// One wrapper per entry of AuditData, in the same order; stays null until a file is selected
    /// and loaded.
    /// </summary>
    public List<AuditListModel> AuditDataModels { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All pane content is handed to the Error component as its ChildContent fragment.
        builder.OpenComponent<Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "Id", "upgradeview-div-main");
        builder.AddAttribute(2, "class", "versions-container");

        builder.OpenComponent<TelerikLoaderContainer>(3);
        builder.AddComponentParameter(4, "Visible", LoadingVisible);
        builder.CloseComponent();

        builder.OpenComponent<TelerikToolBar>(5);
        builder.AddComponentParameter(6, "Class", "versions-toolbar");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildToolBar);
        builder.CloseComponent();

        builder.OpenComponent<TelerikTreeList<AuditListModel>>(8);
        builder.AddComponentParameter(9, "Sortable", true);
        // Checkbox-list filter menus are the default; AddTextColumn overrides this for columns
        // given FilterMenuType.Menu.
        builder.AddComponentParameter(10, "FilterMenuType", FilterMenuType.CheckBoxList);
        builder.AddComponentParameter(11, "FilterMode", TreeListFilterMode.FilterMenu);
        builder.AddComponentParameter(12, "Resizable", true);
        builder.AddComponentParameter(13, "EditMode", TreeListEditMode.None);
        builder.AddComponentParameter(14, "Data", AuditDataModels);
        builder.AddComponentParameter(15, "Class", "property-grid-with-header versions-tree-list");
        // An empty fragment, so the tree list's own toolbar area renders nothing; the pane's
        // toolbar sits above the grid.
        builder.AddComponentParameter(16, "TreeListToolBarTemplate", (RenderFragment)(toolBar => { }));
        builder.AddComponentParameter(17, "TreeListColumns", (RenderFragment)BuildColumns);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolBarTemplateItem>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(0, "<div class=\"toolbar-title\"><i class=\"fa far fa-file-invoice\"></i></div>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarSeparator>(2);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarTemplateItem>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildAuditFileSelector);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(5);
        // Reloads entries from the currently selected file, so new audit records show without
        // reselecting.
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAuditData));
        builder.AddComponentParameter(7, "Title", "Refresh");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(0, "<i class=\"fa far fa-sync\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarSeparator>(9);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(10);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnLaunchHelp("https://docs.example/help/application-settings#logging")));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(0, "<i class=\"fa far fa-question\"></i>")));
        builder.CloseComponent();
    }

    private void BuildAuditFileSelector(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikDropDownList<string, string>>(0);
        builder.AddComponentParameter(1, "Data", AuditFiles);
        // Reloading relies on SelectedAuditFile already holding the new value set through
        // ValueChanged.
        builder.AddComponentParameter(2, "OnChange", EventCallback.Factory.Create<object>(this, OnAuditLogChanged));
        builder.AddComponentParameter(3, "Id", "displaytype");
        builder.AddComponentParameter(4, "Width", "100%");
        builder.AddComponentParameter(5, "Class", "parameter-value-field");
        builder.AddComponentParameter(6, "Value", SelectedAuditFile);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedAuditFile = value));
        // Value, ValueChanged and ValueExpression together form the two-way binding to
        // SelectedAuditFile.
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => SelectedAuditFile));
        builder.AddComponentParameter(9, "DropDownListSettings", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListPopupSettings>(0);
            settings.AddComponentParameter(1, "Height", "300px");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        // Sorting and filtering act on the DateTime Field, while the cell shows the "G" format,
        // i.e. the current culture's short date with long time.
        AddTextColumn(builder, 0, "Timestamp", "Timestamp", "150px", FilterMenuType.Menu, model => model.Timestamp.ToString("G"));
        AddTextColumn(builder, 1, "Type", "Type", "150px", null, model => model.Type);
        AddTextColumn(builder, 2, "UserId", "User", "150px", null, model => model.UserId);
        AddTextColumn(builder, 3, "ObjectType", "Object Type", "150px", null, model => model.ObjectType);
        AddTextColumn(builder, 4, "ObjectName", "Object Name", "150px", null, model => model.ObjectName);
        AddTextColumn(builder, 5, "Changes", "Modifications", "200px", FilterMenuType.Menu, model => model.Changes);
        AddTextColumn(builder, 6, "Message", "Description", null, FilterMenuType.Menu, model => model.Message);

        // Untitled last column whose cells each hold a button opening the details sidebar for that
        // row.
        builder.OpenComponent<TreeListColumn>(7);
        builder.AddComponentParameter(8, "Editable", false);
        builder.AddComponentParameter(9, "Title", "");
        builder.AddComponentParameter(10, "Resizable", true);
        builder.AddAttribute(11, "Template", (RenderFragment<object>)(context => cell =>
        {
            cell.OpenComponent<TelerikButton>(0);
            cell.AddComponentParameter(1, "Title", "View Details");
            // The template context is cast to the row model, whose LogEntry is passed on to the
            // sidebar.
            cell.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowDetails(context as AuditListModel)));
            cell.AddComponentParameter(3, "Icon", "far fa-circle-info");
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void AddTextColumn(RenderTreeBuilder builder, int sequence, string field, string title, string width, FilterMenuType? filterMenuType, Func<AuditListModel, string> text)
    {
        // The region gives each column its own sequence scope, so every call reuses the numbers 0
        // to 7 without clashing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TreeListColumn>(0);
        builder.AddComponentParameter(1, "Field", field);
        // Optional parameters keep fixed sequence numbers even when skipped, so render diffing
        // stays stable across columns.
        if (filterMenuType.HasValue)
        {
            builder.AddComponentParameter(2, "FilterMenuType", filterMenuType);
        }
        builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "TextAlign", (ColumnTextAlign?)ColumnTextAlign.Left);
        builder.AddComponentParameter(5, "Resizable", true);
        if (width != null)
        {
            builder.AddComponentParameter(6, "Width", width);
        }
        builder.AddAttribute(7, "Template", (RenderFragment<object>)(context => cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "option");
            // The caller's selector turns the row model into the cell's text, e.g. the formatted
            // timestamp or the joined change names.
            cell.AddContent(2, text(context as AuditListModel));
            cell.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // With no audit files, FirstOrDefault leaves SelectedAuditFile null and later refreshes
        // load nothing.
        AuditFiles = _auditServiceRepository.GetAuditFiles();
        SelectedAuditFile = AuditFiles.FirstOrDefault();
        
        await base.OnInitializedAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Runs after OnInitializedAsync, so the first load uses the file chosen there; it also
        // reloads whenever parameters are set again.
        await RefreshAuditData();

        await base.OnParametersSetAsync();
    }

    private async Task OnAuditLogChanged()
    {
        await RefreshAuditData();
    }

    /// <summary>
    /// The viewer is read-only, so it has no settings to serialize.
    /// </summary>
    protected override string SerializeCurrentSettings()
    {
        return string.Empty;
    }

    /// <summary>
    /// Nothing is saved; the base pane's save flow completes at once.
    /// </summary>
    protected override Task PerformSave()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// No input to validate, so this never throws.
    /// </summary>
    protected override void CheckThrowValid()
    {
        
    }


    private Task RefreshAuditData()
    {
        try
        {
            LoadingVisible = true;

            // Without a selected file, AuditData and AuditDataModels keep their previous values.
            if (SelectedAuditFile != null)
            {
                AuditData = _auditServiceRepository.GetLogEntries(SelectedAuditFile);
                // Rebuilds the wrapper list in full, so the tree list gets a new collection
                // instance on each load.
                AuditDataModels = AuditData.Select(x => new AuditListModel(x)).ToList();
            }
        }
        catch (Exception ex)
        {
            // Failures from the repository are shown to the user and not rethrown, leaving the
            // earlier data in place.
            _notificationService.ShowError(ex);
        }
        finally
        {
            // Always cleared, even after an error.
            LoadingVisible = false;
        }

        return Task.CompletedTask;
    }

    private async Task OnShowDetails(AuditListModel auditListModel)
    {
        // The sidebar gets its parameters by name: the full entry list and the entry of the
        // clicked row.
        await ShowSidebar("Advanced Options", typeof(Sidebars.AuditDetailsSidebar), new()
        {
            {"AuditData", AuditData},
            {"AuditLogItem", auditListModel.LogEntry},
        }, null, null);
    }

    /// <summary>
    /// Flattens an AuditLogEntry into string and date properties the tree list columns can bind,
    /// sort and filter by Field name.
    /// </summary>
    public class AuditListModel
    {
        public AuditLogEntry LogEntry { get; }

        public DateTime Timestamp => LogEntry.Timestamp;
        public string Type => LogEntry.Type;
        /// <summary>
        /// The null-conditional chains yield null when the entry has no user or object context,
        /// which renders as an empty cell.
        /// </summary>
        public string UserId => LogEntry.User?.UserId;
        public string ObjectType => LogEntry.ObjectContext?.ObjectType;
        public string ObjectName => LogEntry.ObjectContext?.ObjectName;
        /// <summary>
        /// Joins the DisplayName of each change into one string with ToDelimitedList; null when
        /// there is no context or no change list.
        /// </summary>
        public string Changes => LogEntry.ObjectContext?.Changes?.Select(x => x.DisplayName).ToDelimitedList();
        public string Message => LogEntry.Message;

        /// <summary>
        /// Leaves LogEntry null; rows built by the viewer always use the other constructor.
        /// </summary>
        public AuditListModel()
        {
        }

        public AuditListModel(AuditLogEntry logEntry)
        {
            LogEntry = logEntry;
        }
    }

}
}
