/*
 * Renders the property grid for one selected worksheet of a job: a block of option rows that
 * summarise worksheet metadata, then one editable row per worksheet parameter. The grid is built
 * by hand with RenderTreeBuilder inside an Error component instead of Razor markup. Clicking an
 * option opens a side-bar drawer whose dialog type depends on the metadata's runtime type. Adding,
 * deleting or moving a parameter changes SelectedWorksheetModel.WorksheetModel directly and then
 * calls OnParametersSet again, which rebuilds ParameterHints from the job's parameter names. The
 * next render reads the changed model, so these handlers must finish their model changes before
 * that refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components;

public class WorksheetView : ComponentBase
{
    [Parameter]
    public JobModelRw Job { get; set; }

    [Parameter]
    public bool IsDataCollection { get; set; }

    [Parameter]
    public TreeWorksheetViewModel SelectedWorksheetModel { get; set; }

    [Inject]
    private IVariableService _variableService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    [Inject]
    private ISideBarService _sideBarService { get; set; }

    /// <summary>
    /// Takes the selected worksheet's Id in OnParametersSet; the parameter and option handlers
    /// clear it just before calling OnParametersSet, which assigns it again.
    /// </summary>
    private string _activeWorksheetId;

    public string WorksheetName => SelectedWorksheetModel?.Name;

    /// <summary>
    /// Suggestions for the parameter-name combo boxes, one per job parameter name, each with a null
    /// Location and the category "Parameters". They are rebuilt only when a worksheet is selected,
    /// so they keep their previous contents while none is.
    /// </summary>
    public List<ParameterHint> ParameterHints { get; set; }
    public bool HasWorksheet => SelectedWorksheetModel != null;
    public string InvisibleClass => HasWorksheet ? "" : "invisible";

    /// <summary>
    /// Yields an empty class only when a worksheet is selected and its report file type is NONE; in
    /// every other case, including no selection, the whole content gets "k-state-disabled".
    /// </summary>
    public string DisabledClass => HasWorksheet && SelectedWorksheetModel.ReportModel.File.Type == ReportSourceFileType.NONE ? "" : "k-state-disabled";

    public bool NameDialogVisible { get; set; }

    public DynamicComponent OptionsEditor { get; set; }

    public IDictionary<string, object> DynamicParameters { get; set; }

    /// <summary>
    /// Passes RenderContent as the ChildContent of an Error component, so the grid is drawn inside
    /// that component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "job-reports-content " + DisabledClass);
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "property-grid-table");
        // Gives the label column a fixed 200px width and leaves the rest for the value column.
        builder.AddMarkupContent(4, "<colgroup><col style=\"width:200px;\"><col></colgroup>");

        builder.OpenElement(5, "tr");
        builder.AddAttribute(6, "class", "category-row");
        builder.OpenElement(7, "td");
        builder.AddAttribute(8, "colspan", "2");
        builder.AddContent(9, WorksheetName);
        builder.AddContent(10, " Options");
        builder.CloseElement();
        builder.CloseElement();

        // Each option row gets its own sequence number, 11 to 16, and opens a region, so the fixed
        // sequence numbers inside RenderOptionRow don't clash between rows. A null summary, as
        // when no worksheet is selected, leaves the value text empty.
        RenderOptionRow(builder, 11, "Sheet Name", GetMetadata<WorksheetNameMetadata>()?.Summary(), OnEditOption<WorksheetNameMetadata>);

        // In data-collection mode only Sheet Name and Sheet Suppression are shown; bookmark, tab
        // colour, output order and exception check rows are left out.
        if (!IsDataCollection)
        {
            RenderOptionRow(builder, 12, "PDF Parent Bookmark", GetMetadata<WorksheetParentBookmarkNameMetadata>()?.Summary(), OnEditOption<WorksheetParentBookmarkNameMetadata>);
            RenderOptionRow(builder, 13, "Sheet Tab Color", GetMetadata<WorksheetTabColorMetadata>()?.Summary(), OnEditOption<WorksheetTabColorMetadata>);
        }

        RenderOptionRow(builder, 14, "Sheet Suppression", GetMetadata<WorksheetSuppressionMetadata>()?.Summary(), OnEditOption<WorksheetSuppressionMetadata>);

        if (!IsDataCollection)
        {
            RenderOptionRow(builder, 15, "Output Order", GetMetadata<WorksheetOutputOrderMetadata>()?.Summary(), OnEditOption<WorksheetOutputOrderMetadata>);
            RenderOptionRow(builder, 16, "Exception Check", GetMetadata<WorksheetExceptionCellMetadata>()?.Summary(), OnEditOption<WorksheetExceptionCellMetadata>);
        }

        builder.OpenElement(17, "tr");
        builder.AddAttribute(18, "class", "category-row");
        builder.OpenElement(19, "td");
        builder.AddAttribute(20, "colspan", "2");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "category-text");
        builder.AddContent(23, WorksheetName);
        builder.AddContent(24, " Parameters");
        builder.CloseElement();
        builder.OpenElement(25, "div");
        // InvisibleClass hides the add button while no worksheet is selected, so OnParameterAdd is
        // not reachable from here in that state.
        builder.AddAttribute(26, "class", "category-commands " + InvisibleClass);
        builder.OpenComponent<TelerikButton>(27);
        builder.AddComponentParameter(28, "Title", "Add a parameter");
        builder.AddComponentParameter(29, "Icon", (object)"far fa-plus");
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnParameterAdd));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // View models are rebuilt from the worksheet's parameters on every render, so the grid
        // always reflects the current order. With no worksheet, or a null parameter list, this
        // falls back to an empty list, which also keeps RenderParameterRow from reading
        // SelectedWorksheetModel.LocationHints while nothing is selected.
        var parameters = SelectedWorksheetModel?.WorksheetModel.GetParameters()?.Select(x => new TreeParameterViewModel(x, ParameterHints)).ToList() ?? new List<TreeParameterViewModel>();

        // Disables the outer move buttons: the first parameter can't move up and the last can't
        // move down. With a single parameter both flags are cleared, so both arrows are disabled.
        if (parameters.Any())
        {
            parameters.First().MoveUpAvailable = false;
            parameters.Last().MoveDownAvailable = false;
        }

        foreach (var parameterViewModel in parameters)
        {
            // Every parameter row shares sequence number 31; each row is its own region, so its
            // inner sequence numbers start again from 0.
            RenderParameterRow(builder, 31, parameterViewModel);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a label cell and a value cell. Both the summary text and the pencil button invoke the
    /// same onEdit action.
    /// </summary>
    private void RenderOptionRow(RenderTreeBuilder builder, int sequence, string label, string summary, Action onEdit)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "option-row");
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "option-indented");
        builder.AddContent(4, label);
        builder.CloseElement();

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "class", "value-container " + InvisibleClass);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "value-content");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "value-text");
        // The summary text is clickable as well as the button, so either one opens the option's
        // editor.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onEdit));
        builder.AddContent(12, summary);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "value-commands");
        builder.OpenComponent<TelerikButton>(15);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onEdit));
        builder.AddComponentParameter(17, "Icon", (object)"far fa-pencil");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one parameter row: a name combo box, a location combo box, and move-down, move-up and
    /// delete buttons, all bound to the given view model.
    /// </summary>
    private void RenderParameterRow(RenderTreeBuilder builder, int sequence, TreeParameterViewModel parameterViewModel)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "option-row");
        builder.AddAttribute(2, "data-automation-rowtype", "parameter-row");

        builder.OpenElement(3, "td");
        builder.AddAttribute(4, "class", "option-indented");
        // The name combo offers the job's parameter names, grouped by Category. AllowCustom lets
        // the user type a name that is not in the list, and filtering is off.
        builder.OpenComponent<TelerikComboBox<ParameterHint, string>>(5);
        builder.AddComponentParameter(6, "Data", ParameterHints);
        builder.AddComponentParameter(7, "DebounceDelay", 500);
        builder.AddComponentParameter(8, "ShowClearButton", false);
        // After a name change, OnChange runs the job-wide cleanup in
        // OnParameterNameChangedCallback.
        builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<object>(this, () => OnParameterNameChangedCallback(parameterViewModel)));
        builder.AddComponentParameter(10, "TextField", "Name");
        builder.AddComponentParameter(11, "ValueField", "Name");
        builder.AddComponentParameter(12, "GroupField", "Category");
        builder.AddComponentParameter(13, "AllowCustom", true);
        builder.AddComponentParameter(14, "Placeholder", "Provide a name");
        builder.AddComponentParameter(15, "Filterable", false);
        builder.AddComponentParameter(16, "FillMode", "flat");
        builder.AddComponentParameter(17, "Width", "100%");
        builder.AddComponentParameter(18, "Value", parameterViewModel.Name);
        // Value, ValueChanged and ValueExpression together give two-way binding, so edits are
        // written straight into the view model's Name.
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => parameterViewModel.Name = value));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => parameterViewModel.Name));
        builder.AddComponentParameter(21, "ComboBoxSettings", (RenderFragment)RenderPopupSettings);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "td");
        builder.AddAttribute(23, "class", "value-container");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "value-content");
        // Location suggestions come from the selected worksheet. Unlike the name combo, this one
        // is filterable and also accepts custom text.
        builder.OpenComponent<TelerikComboBox<LocationHint, string>>(26);
        builder.AddComponentParameter(27, "Data", SelectedWorksheetModel.LocationHints);
        builder.AddComponentParameter(28, "DebounceDelay", 500);
        builder.AddComponentParameter(29, "ShowClearButton", false);
        builder.AddComponentParameter(30, "TextField", "Location");
        builder.AddComponentParameter(31, "ValueField", "Location");
        builder.AddComponentParameter(32, "GroupField", "Category");
        builder.AddComponentParameter(33, "AllowCustom", true);
        builder.AddComponentParameter(34, "Placeholder", "Provide a location");
        builder.AddComponentParameter(35, "Filterable", true);
        builder.AddComponentParameter(36, "FillMode", "flat");
        builder.AddComponentParameter(37, "Width", "100%");
        builder.AddComponentParameter(38, "Value", parameterViewModel.Location);
        builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, value => parameterViewModel.Location = value));
        builder.AddComponentParameter(40, "ValueExpression", (Expression<Func<string>>)(() => parameterViewModel.Location));
        builder.AddComponentParameter(41, "ComboBoxSettings", (RenderFragment)RenderPopupSettings);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "value-commands");

        builder.OpenComponent<TelerikButton>(44);
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnParameterMoveDown(parameterViewModel)));
        // MoveDownAvailable and MoveUpAvailable were set while the list was built, so only the
        // edge rows lose an arrow.
        builder.AddComponentParameter(46, "Enabled", parameterViewModel.MoveDownAvailable);
        builder.AddComponentParameter(47, "Title", "Move Down");
        builder.AddComponentParameter(48, "Icon", (object)"far fa-angle-down");
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(49);
        builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnParameterMoveUp(parameterViewModel)));
        builder.AddComponentParameter(51, "Enabled", parameterViewModel.MoveUpAvailable);
        builder.AddComponentParameter(52, "Title", "Move Up");
        builder.AddComponentParameter(53, "Icon", (object)"far fa-angle-up");
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(54);
        builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnParameterDelete(parameterViewModel)));
        builder.AddComponentParameter(56, "Title", "Delete");
        builder.AddComponentParameter(57, "Icon", (object)"far fa-trash");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by both combo boxes; it caps the drop-down popup at 350px high.
    /// </summary>
    private static void RenderPopupSettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ComboBoxPopupSettings>(0);
        builder.AddComponentParameter(1, "MaxHeight", "350px");
        builder.CloseComponent();
    }

    /// <summary>
    /// Called by the framework when parameters arrive, and called again by every handler below
    /// after a model change to refresh the hints.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        _activeWorksheetId = SelectedWorksheetModel?.Id;

        // Each job parameter name becomes a hint in the single "Parameters" group, which feeds the
        // name combo's GroupField.
        ParameterHints = Job.GetJobParameterNames().Select(x => new ParameterHint { Name = x, Location = null, Category = "Parameters" }).ToList();
    }

    /// <summary>
    /// The view model argument is not used; the cleanup runs over the whole job. Any exception from
    /// it is caught and discarded, so the rename already bound to the view model stays in place.
    /// </summary>
    private void OnParameterNameChangedCallback(TreeParameterViewModel parameterViewModel)
    {
        try
        {
            Job.DeleteJobParametersIfUnused(_variableService);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds a parameter with the first free name. For example, if "New Parameter" and "New
    /// Parameter (1)" already exist, the loop tries "(1)", finds it taken, and settles on "New
    /// Parameter (2)".
    /// </summary>
    private void OnParameterAdd()
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        var existingNames = SelectedWorksheetModel.WorksheetModel.GetParameters().Select(x => x.Name).ToList();

        var i = 0;

        var name = "New Parameter";

        // The match is exact and case-sensitive, because List.Contains uses string equality.
        while (existingNames.Contains(name))
        {
            i++;
            name = $"New Parameter ({i})";
        }

        SelectedWorksheetModel.WorksheetModel.AddParameter(name);

        // The model is already changed here; the refresh rebuilds the hints and the event callback
        // then triggers a re-render that shows the new row.
        _activeWorksheetId = null;
        OnParametersSet();
    }

    /// <summary>
    /// Asks for confirmation first; declining leaves the worksheet and the job untouched.
    /// </summary>
    private async Task OnParameterDelete(TreeParameterViewModel parameterViewModel)
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        var result = await _notificationService.ShowConfirm("Delete Parameter", $"Are you sure you want to delete the parameter '{parameterViewModel.ParameterModel.Name}'?");

        if (!result)
        {
            return;
        }

        // The parameter is removed from the worksheet before the job-level call, so that call runs
        // against a worksheet that no longer contains it.
        SelectedWorksheetModel.WorksheetModel.RemoveParameter(parameterViewModel.ParameterModel.Name);

        Job.DeleteJobParameterIfUnused(_variableService, parameterViewModel.ParameterModel.Name);

        _activeWorksheetId = null;
        OnParametersSet();
    }

    /// <summary>
    /// Moves the parameter by name within the worksheet's list; the rebuilt list on the next render
    /// picks up the new order and the new edge flags.
    /// </summary>
    private void OnParameterMoveUp(TreeParameterViewModel parameterViewModel)
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        SelectedWorksheetModel.WorksheetModel.ParameterMoveUp(parameterViewModel.ParameterModel.Name);

        _activeWorksheetId = null;
        OnParametersSet();
    }

    /// <summary>
    /// The mirror of OnParameterMoveUp, delegating to ParameterMoveDown.
    /// </summary>
    private void OnParameterMoveDown(TreeParameterViewModel parameterViewModel)
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        SelectedWorksheetModel.WorksheetModel.ParameterMoveDown(parameterViewModel.ParameterModel.Name);

        _activeWorksheetId = null;
        OnParametersSet();
    }

    /// <summary>
    /// Returns null when no worksheet is selected, which is why the option rows call Summary
    /// through a null-conditional.
    /// </summary>
    public T GetMetadata<T>() where T : class, ISerializableType, new()
    {
        if (SelectedWorksheetModel == null)
        {
            return null;
        }

        return SelectedWorksheetModel.WorksheetModel.GetMetadata<T>();
    }

    /// <summary>
    /// Opens the side-bar editor for one metadata type. The drawer gets the job, the current
    /// metadata object, the worksheet's parameter names and its location hints.
    /// </summary>
    private void OnEditOption<T>() where T : class, ISerializableType, new()
    {
        if (SelectedWorksheetModel == null)
        {
            return;
        }

        var metadata = SelectedWorksheetModel.WorksheetModel.GetMetadata<T>();

        // ShowSave is false with no SaveCallback, so the dialog edits the metadata object it was
        // given. CloseCallback re-renders this component when the drawer closes, so the summaries
        // pick up any changes.
        var options = new SideBarOptions
        {
            Parameters = new Dictionary<string, object>
            {
                { "Job", Job },
                { "Metadata", metadata },
                { "ParameterNames", SelectedWorksheetModel.WorksheetModel.GetParameters().Select(x => x.Name).ToList() },
                { "LocationHints", SelectedWorksheetModel.LocationHints }
            },

            ShowSave = false,
            CloseCallback = StateHasChanged,
            SaveCallback = null
        };

        // The dialog and title are chosen from the metadata's runtime type. A null metadata
        // matches no type pattern and goes to the default branch.
        switch (metadata)
        {
            case WorksheetOutputOrderMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsOutputOrderDialogView);
                options.Title = "Output Order Options";
                break;
            }

            case WorksheetParentBookmarkNameMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsParentBookmarkNameDialog);
                options.Title = "PDF Parent Bookmark Options";
                break;
            }

            case WorksheetNameMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsNameViewDialog);
                options.Title = "Sheet Name Options";
                break;
            }

            case WorksheetSuppressionMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsSuppressionDialog);
                options.Title = "Suppression Options";
                break;
            }

            case WorksheetTabColorMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsTabColorDialog);
                options.Title = "Sheet Tab Color Options";
                break;
            }

            case WorksheetExceptionCellMetadata:
            {
                options.ComponentType = typeof(ReportsOptionsExceptionCellDialog);
                options.Title = "Exception Cell Options";
                break;
            }

            // Metadata of an unlisted type, or null, returns here without opening the drawer or
            // refreshing.
            default:
                return;
        }

        // The drawer opens before the refresh below runs. The refresh does not wait for the drawer
        // to close; the close callback handles the later re-render.
        _sideBarService.OpenDrawer(options);

        _activeWorksheetId = null;
        OnParametersSet();
    }
}
