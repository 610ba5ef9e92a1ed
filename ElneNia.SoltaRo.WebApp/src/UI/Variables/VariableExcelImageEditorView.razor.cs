/*
 * A Blazor editor for an Excel image variable, with its UI built by hand in BuildRenderTree. The
 * user picks a report from Job.Reports, then one of its worksheets. Picking a worksheet loads that
 * sheet's named ranges and picture names through the discovery service, and these fill the two
 * combo boxes. A radio group chooses whether the image is found by range or by name, and switching
 * clears the other field. OnParametersSetAsync replays these same steps from a saved
 * VariableCodeExcelImage, and GetVariableSpec packs the current state back into a new one.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Variables;

/// <summary>
/// Its ISideBarHelp members only return fixed strings for the sidebar help panel.
/// </summary>
public class VariableExcelImageEditorView : VariableEditorBase, ISideBarHelp
{
    public string DocumentationTitle => "Configure an Image variable.";
    public string DocumentationUrl => "";

    public string Documentation =>
        "To insert an image, first select the report and worksheet. The image is then identified by either selecting its name or a range that contains its name.  Images that are captured during job calculation may need different scaling in the message body vs. the attached file. After reviewing job output, these images can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage.";

    /// <summary>
    /// Filled by OnSheetSelected from worksheet metadata and reset to null when a different report
    /// is chosen, so the range combo box may get null data until a sheet is loaded.
    /// </summary>
    public List<string> NamedRanges { get; set; }
    public List<string> PictureNames { get; set; }
    /// <summary>
    /// Bound two-way to the report dropdown and matched against ReportModel.Id in both selection
    /// handlers.
    /// </summary>
    public string SelectedReportId { get; set; }
    public string SelectedSheetId { get; set; }
    public string ImageName { get; set; }
    [Inject] private IReportParametersDiscoveryService _reportParametersDiscoveryService { get; set; }


    /// <summary>
    /// The code tests for "range" and "image". Any other value makes the setter clear Range and
    /// renders both the range and image controls with the disabled class.
    /// </summary>
    private string _referenceType = "range";

    public string ReferenceType
    {
        get => _referenceType;
        // Switching to "range" clears ImageName and anything else clears Range, so a user's switch
        // leaves only one locator filled.
        set
        {
            _referenceType = value;
            if (_referenceType == "range")
            {
                ImageName = string.Empty;
            }
            else
            {
                Range = string.Empty;
            }
        }
    }

    /// <summary>
    /// Starts empty so the worksheet dropdown has data before any report is chosen. It is later
    /// replaced by the report's own Worksheets reference, which OnReportSelected compares by
    /// identity.
    /// </summary>
    public IEnumerable<WorksheetModel> WorksheetList { get; set; } = new List<WorksheetModel>();

    /// <summary>
    /// The whole options table is the radio group's ChildContent, so the MudRadio rows rendered
    /// inside it belong to this group. Choosing one goes through the ReferenceType setter.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-container");
        builder.OpenComponent<MudRadioGroup<string>>(2);
        builder.AddAttribute(3, "Class", "editor-radiogroup");
        builder.AddAttribute(4, "Value", ReferenceType);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ReferenceType = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildOptionsTable);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Disabling is only a CSS class on the wrapper div. With ReferenceType "range", for example,
    /// the range wrapper is "editor-control-radio " and the image and scale wrappers get
    /// "disabled". The worksheet row stays disabled until a report id is set.
    /// </summary>
    private void BuildOptionsTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "style", "width:100%");

        builder.AddMarkupContent(2, "<tr class=\"category-row\"><td colspan=\"2\"><div class=\"category-text\">Report</div></td></tr>");
        AddOptionRow(builder, 3, "editor-control ", BuildReportList);

        builder.AddMarkupContent(4, "<tr class=\"category-row\"><td colspan=\"2\"><div class=\"category-text\">Worksheet</div></td></tr>");
        AddOptionRow(builder, 5, "editor-control " + (string.IsNullOrEmpty(SelectedReportId) ? "disabled" : ""), BuildWorksheetList);

        AddRadioRow(builder, 6, "range", "Range");
        AddOptionRow(builder, 7, "editor-control-radio " + (ReferenceType != "range" ? "disabled" : ""), BuildRangeComboBox);

        AddRadioRow(builder, 8, "image", "Image Name");
        AddOptionRow(builder, 9, "editor-control-radio " + (ReferenceType != "image" ? "disabled" : ""), BuildImageComboBox);

        builder.AddMarkupContent(10, "<tr class=\"category-row\"><td colspan=\"2\"><div style=\"padding-left:20px;\" class=\"category-text\">Image Scale</div></td></tr>");
        AddOptionRow(builder, 11, "editor-control-radio " + (ReferenceType != "image" ? "disabled" : ""), BuildScaleBox);

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the inner sequence numbers their own scope, so each call can restart at 0
    /// without colliding with the caller's numbers 3, 5, 7, 9 and 11, which Blazor's diffing relies
    /// on.
    /// </summary>
    private static void AddOptionRow(RenderTreeBuilder builder, int sequence, string controlClass, RenderFragment control)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "option-row");
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "class", "value-container");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "editor-field");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", controlClass);
        builder.AddContent(8, control);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits one radio option with the given value; its selection is handled by the enclosing
    /// MudRadioGroup.
    /// </summary>
    private static void AddRadioRow(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", "category-row");
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "colspan", "2");
        builder.OpenComponent<MudRadio<string>>(4);
        builder.AddAttribute(5, "Size", Size.Small);
        builder.AddAttribute(6, "Value", value);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The dropdown writes SelectedReportId through ValueChanged, and OnChange runs
    /// OnReportSelected, which reads that field to refresh the worksheet list.
    /// </summary>
    private void BuildReportList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikDropDownList<ReportModel, string>>(0);
        builder.AddAttribute(1, "Data", Job.Reports);
        builder.AddAttribute(2, "OnChange", EventCallback.Factory.Create<object>(this, new Action(OnReportSelected)));
        builder.AddAttribute(3, "DefaultText", "Select Report");
        builder.AddAttribute(4, "TextField", "Name");
        builder.AddAttribute(5, "ValueField", "Id");
        builder.AddAttribute(6, "Width", "100%");
        builder.AddAttribute(7, "Value", SelectedReportId);
        builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedReportId = value));
        // Supplies the expression that @bind-Value would otherwise generate for the bound
        // property.
        builder.AddAttribute(9, "ValueExpression", (Expression<Func<string>>)(() => SelectedReportId));
        builder.CloseComponent();
    }

    private void BuildWorksheetList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikDropDownList<WorksheetModel, string>>(0);
        builder.AddAttribute(1, "Data", WorksheetList);
        // Wrapped as Func<Task> so the EventCallback awaits the metadata load before the component
        // re-renders with the new range and picture lists.
        builder.AddAttribute(2, "OnChange", EventCallback.Factory.Create<object>(this, new Func<Task>(OnSheetSelected)));
        builder.AddAttribute(3, "DefaultText", "Select Worksheet");
        builder.AddAttribute(4, "TextField", "Name");
        builder.AddAttribute(5, "ValueField", "Id");
        builder.AddAttribute(6, "Width", "100%");
        builder.AddAttribute(7, "Value", SelectedSheetId);
        builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedSheetId = value));
        builder.AddAttribute(9, "ValueExpression", (Expression<Func<string>>)(() => SelectedSheetId));
        builder.CloseComponent();
    }

    /// <summary>
    /// AllowCustom false keeps the entry to names in NamedRanges, and filtering is debounced by 500
    /// ms.
    /// </summary>
    private void BuildRangeComboBox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikComboBox<string, string>>(0);
        builder.AddAttribute(1, "Id", "rangeCombobox");
        builder.AddAttribute(2, "Data", NamedRanges);
        builder.AddAttribute(3, "DebounceDelay", 500);
        builder.AddAttribute(4, "ShowClearButton", false);
        builder.AddAttribute(5, "Filterable", true);
        builder.AddAttribute(6, "AllowCustom", false);
        builder.AddAttribute(7, "FillMode", "outline");
        builder.AddAttribute(8, "Width", "100%");
        builder.AddAttribute(9, "Value", Range);
        builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Range = value));
        builder.AddAttribute(11, "ValueExpression", (Expression<Func<string>>)(() => Range));
        builder.CloseComponent();
    }

    private void BuildImageComboBox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikComboBox<string, string>>(0);
        builder.AddAttribute(1, "Id", "imageCombobox");
        builder.AddAttribute(2, "Data", PictureNames);
        builder.AddAttribute(3, "DebounceDelay", 500);
        builder.AddAttribute(4, "ShowClearButton", false);
        builder.AddAttribute(5, "Filterable", true);
        builder.AddAttribute(6, "AllowCustom", false);
        builder.AddAttribute(7, "FillMode", "outline");
        builder.AddAttribute(8, "Width", "100%");
        builder.AddAttribute(9, "Value", ImageName);
        builder.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ImageName = value));
        builder.AddAttribute(11, "ValueExpression", (Expression<Func<string>>)(() => ImageName));
        builder.CloseComponent();
    }

    /// <summary>
    /// Limits the scale to 10 through 400 percent. The int is stored in the spec as a string.
    /// </summary>
    private void BuildScaleBox(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikNumericTextBox<int>>(0);
        builder.AddAttribute(1, "Min", 10);
        builder.AddAttribute(2, "Max", 400);
        builder.AddAttribute(3, "Value", Scale);
        builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Scale = value));
        builder.AddAttribute(5, "ValueExpression", (Expression<Func<int>>)(() => Scale));
        builder.CloseComponent();
    }

    /// <summary>
    /// Going through the setter with "range" also clears ImageName.
    /// </summary>
    protected override void OnInitialized()
    {
        ReferenceType = "range";
        base.OnInitialized();
    }

    /// <summary>
    /// Runs on every parameter set, but only restores state when the saved code is an image
    /// variable with a report id. The order matters: the report goes first so WorksheetList is set
    /// and stale values are cleared. The sheet id is assigned after OnReportSelected, which may
    /// null it, and its metadata is awaited so the lists exist. ReferenceType is set before Range
    /// and ImageName so the setter's clearing does not erase the restored values.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (VariableCode is VariableCodeExcelImage variableCodeExcelChart && variableCodeExcelChart.ReportId != null)
        {
            SelectedReportId = variableCodeExcelChart.ReportId;
            OnReportSelected();
            SelectedSheetId = variableCodeExcelChart.SheetId;
            await OnSheetSelected();

            // A null or empty saved Range means image mode. For example, Range "" with ImageName
            // "Logo" sets "image", then assigns "" to Range and "Logo" to ImageName.
            ReferenceType = !string.IsNullOrEmpty(variableCodeExcelChart.Range) ? "range" : "image";
            Range = variableCodeExcelChart.Range;
            ImageName = variableCodeExcelChart.ImageName;

            // An unparsable or missing scale keeps the current Scale, which is 100 on first load.
            if (int.TryParse(variableCodeExcelChart?.Scale, out var scale))
            {
                Scale = scale;
            }
        }

        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Copies both Range and ImageName as they stand. Scale 150 becomes "150", which
    /// OnParametersSetAsync parses back on the next load.
    /// </summary>
    public override IVariableCode GetVariableSpec()
    {
        return new VariableCodeExcelImage()
        {
            ReportId = SelectedReportId,
            SheetId = SelectedSheetId,
            Range = Range,
            ImageName = ImageName,
            Scale = Scale.ToString()
        };
    }

    /// <summary>
    /// Does nothing when no id is set or no report matches, leaving the previous lists in place.
    /// </summary>
    private void OnReportSelected()
    {
        if (!string.IsNullOrEmpty(SelectedReportId))
        {
            var report = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);
            if (report != null)
            {
                // Another report's sheet, range and names do not carry over.
                if (!ReferenceEquals(WorksheetList, report.Worksheets))
                {
                    SelectedSheetId = null;
                    Range = string.Empty;
                    ImageName = string.Empty;
                    NamedRanges = null;
                    PictureNames = null;
                }

                // Holding the report's own list reference is what lets a reselect of the same
                // report keep the sheet and names.
                WorksheetList = report.Worksheets;
            }
        }
    }

    /// <summary>
    /// Resolves the report and worksheet by Id, fetches metadata for the whole report, and then
    /// matches the worksheet by name rather than Id. A miss at any step leaves NamedRanges and
    /// PictureNames unchanged.
    /// </summary>
    private async Task OnSheetSelected()
    {
        var report = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);
        if (report != null)
        {
            var worksheet = report.Worksheets.FirstOrDefault(x => x.Id == SelectedSheetId);
            if (worksheet != null)
            {
                var workbookMetadata = await _reportParametersDiscoveryService.GetWorksheetMetadata(report);
                if (workbookMetadata != null)
                {
                    var worksheetMetadata = workbookMetadata.Worksheets.FirstOrDefault(x => x.SheetName == worksheet.Name);
                    if (worksheetMetadata != null)
                    {
                        NamedRanges = worksheetMetadata.NamedRanges;
                        PictureNames = worksheetMetadata.Pictures;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Percentage scale, where 100 means the captured size.
    /// </summary>
    public int Scale { get; set; } = 100;

    /// <summary>
    /// Set by the range combo box, cleared by the ReferenceType setter and by a report change.
    /// </summary>
    public string Range { get; set; } = string.Empty;
}
