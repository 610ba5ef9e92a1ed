/*
 * Provides the editor for a cell-value variable: the user picks a report, then one of its
 * worksheets, then a cell range, and sets two output flags; the result is returned as a
 * VariableCodeExcelValue. The render tree is built by hand, and the worksheet, range and flag rows
 * get a "disabled" CSS class until the earlier choice has been made. OnParametersSetAsync restores
 * an existing variable by replaying the report and sheet handlers in order, and that call order
 * matters because the report handler clears the sheet and range. GetVariableSpec writes the
 * current state back, with the booleans stored as strings.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Variables;

public class VariableExcelValueEditorView : VariableEditorBase, ISideBarHelp
{
    /// <summary>
    /// Used only in OnSheetSelected, to fetch the workbook metadata that supplies the named ranges.
    /// </summary>
    [Inject] private IReportParametersDiscoveryService _reportParametersDiscoveryService { get; set; }

    /// <summary>
    /// OnReportSelected replaces this with the chosen report's own Worksheets collection and
    /// compares references to tell whether the report has changed.
    /// </summary>
    public IEnumerable<WorksheetModel> WorksheetList { get; set; } = new List<WorksheetModel>();
    /// <summary>
    /// Starts empty but can become null when restored from a variable code that has no range.
    /// </summary>
    public string Range { get; set; } = string.Empty;

    public string DocumentationTitle => "Configure a Cell Value variable.";

    public string DocumentationUrl => "";

    public string Documentation =>
        "To insert a cell value, first select the report and worksheet. The cell value is then identified by selecting a range or manually entering one. It can be inserted into the File Name field.  It can also be inserted into an email address (To, CC, BCC), subject, or message field for email distribution. An Excel table including all formatting can be embedded in the body of an email by selecting 'Export as an HTML table'. SoltaRo also supports retaining font text color and bold style from the Excel cell with the 'Include cell formatting' option.";

    /// <summary>
    /// Stays null until a sheet with matching metadata is chosen, and is reset to null whenever a
    /// different report is picked.
    /// </summary>
    public List<string> NamedRanges { get; set; }

    public string SelectedReportId { get; set; }

    public string SelectedSheetId { get; set; }

    public bool HtmlTable { get; set; }

    public bool UseCellFormatting { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var reportSelected = !string.IsNullOrEmpty(SelectedReportId);
        // A sheet id counts only while a report is also selected, so clearing the report marks the
        // later rows disabled again.
        var sheetSelected = !string.IsNullOrEmpty(SelectedSheetId) && reportSelected;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-container");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "style", "width:100%");

        // Sequence numbers go in blocks of ten because each OpenOptionRow call uses its base
        // number through base+7; for example, the row opened at 10 uses 10–17 and the dropdown
        // starts at 20.
        AddCategoryRow(builder, 4, "Report");
        OpenOptionRow(builder, 10, EditorControlClass(true));
        builder.OpenComponent<TelerikDropDownList<ReportModel, string>>(20);
        builder.AddAttribute(21, "Data", Job.Reports);
        // OnReportSelected reads SelectedReportId, so it works from the value that the two-way
        // binding below has stored.
        builder.AddAttribute(22, "OnChange", EventCallback.Factory.Create<object>(this, OnReportSelected));
        builder.AddAttribute(23, "DefaultText", "Select Report");
        builder.AddAttribute(24, "TextField", "Name");
        builder.AddAttribute(25, "ValueField", "Id");
        builder.AddAttribute(26, "Width", "100%");
        builder.AddAttribute(27, "Value", SelectedReportId);
        builder.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedReportId = value));
        // Supplies the bound expression that goes with a hand-written Value/ValueChanged pair, as
        // @bind-Value would generate.
        builder.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => SelectedReportId));
        builder.CloseComponent();
        CloseOptionRow(builder);

        AddCategoryRow(builder, 30, "Worksheet");
        OpenOptionRow(builder, 40, EditorControlClass(reportSelected));
        builder.OpenComponent<TelerikDropDownList<WorksheetModel, string>>(50);
        builder.AddAttribute(51, "Data", WorksheetList);
        builder.AddAttribute(52, "OnChange", EventCallback.Factory.Create<object>(this, OnSheetSelected));
        builder.AddAttribute(53, "DefaultText", "Select Worksheet");
        builder.AddAttribute(54, "TextField", "Name");
        builder.AddAttribute(55, "ValueField", "Id");
        builder.AddAttribute(56, "Width", "100%");
        builder.AddAttribute(57, "Value", SelectedSheetId);
        builder.AddAttribute(58, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedSheetId = value));
        builder.AddAttribute(59, "ValueExpression", (Expression<Func<string>>)(() => SelectedSheetId));
        builder.CloseComponent();
        CloseOptionRow(builder);

        AddCategoryRow(builder, 60, "Range");
        OpenOptionRow(builder, 70, EditorControlClass(sheetSelected));
        builder.OpenComponent<TelerikComboBox<string, string>>(80);
        // The options are the sheet's named ranges, or none while NamedRanges is null.
        builder.AddAttribute(81, "Data", NamedRanges);
        builder.AddAttribute(82, "DebounceDelay", 500);
        builder.AddAttribute(83, "Filterable", false);
        // Custom values let the user type a plain address that is not a named range.
        builder.AddAttribute(84, "AllowCustom", true);
        builder.AddAttribute(85, "ShowClearButton", false);
        builder.AddAttribute(86, "FillMode", "outline");
        builder.AddAttribute(87, "Width", "100%");
        builder.AddAttribute(88, "Value", Range);
        builder.AddAttribute(89, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Range = value));
        builder.AddAttribute(90, "ValueExpression", (Expression<Func<string>>)(() => Range));
        builder.CloseComponent();
        CloseOptionRow(builder);

        AddCategoryRow(builder, 100, "Mode");
        OpenOptionRow(builder, 110, EditorControlClass(sheetSelected));
        builder.OpenComponent<TelerikCheckBox<bool>>(120);
        builder.AddAttribute(121, "Id", "ckHtmlTable");
        builder.AddAttribute(122, "Value", HtmlTable);
        builder.AddAttribute(123, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => HtmlTable = value));
        builder.AddAttribute(124, "ValueExpression", (Expression<Func<bool>>)(() => HtmlTable));
        builder.CloseComponent();
        // The label's for attribute points at the checkbox Id above, so clicking the text toggles
        // the box.
        builder.AddMarkupContent(125, " ");
        builder.AddMarkupContent(126, "<label for=\"ckHtmlTable\">Export as HTML Table</label>");
        CloseOptionRow(builder);

        OpenOptionRow(builder, 130, EditorControlClass(sheetSelected));
        builder.OpenComponent<TelerikCheckBox<bool>>(140);
        builder.AddAttribute(141, "Id", "ckUseCellFormatting");
        builder.AddAttribute(142, "Value", UseCellFormatting);
        builder.AddAttribute(143, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => UseCellFormatting = value));
        builder.AddAttribute(144, "ValueExpression", (Expression<Func<bool>>)(() => UseCellFormatting));
        builder.CloseComponent();
        builder.AddMarkupContent(145, " ");
        builder.AddMarkupContent(146, "<label for=\"ckUseCellFormatting\">Include Cell Formatting</label>");
        CloseOptionRow(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private static string EditorControlClass(bool enabled)
    {
        // Gives "editor-control disabled" when disabled, and "editor-control " with a trailing
        // space when enabled.
        return "editor-control " + (enabled ? "" : "disabled");
    }

    private static void AddCategoryRow(RenderTreeBuilder builder, int sequence, string title)
    {
        // The category heading spans both columns of the editor table.
        builder.AddMarkupContent(sequence, $"<tr class=\"category-row\"><td colspan=\"2\"><div class=\"category-text\">{title}</div></td></tr>");
    }

    private static void OpenOptionRow(RenderTreeBuilder builder, int sequence, string controlClass)
    {
        // Opens tr > td > div > div and leaves all four open, so the caller places its control
        // inside; every call must be matched by CloseOptionRow.
        builder.OpenElement(sequence, "tr");
        builder.AddAttribute(sequence + 1, "class", "option-row");
        builder.OpenElement(sequence + 2, "td");
        builder.AddAttribute(sequence + 3, "class", "value-container");
        builder.OpenElement(sequence + 4, "div");
        builder.AddAttribute(sequence + 5, "class", "editor-field");
        builder.OpenElement(sequence + 6, "div");
        builder.AddAttribute(sequence + 7, "class", controlClass);
    }

    private static void CloseOptionRow(RenderTreeBuilder builder)
    {
        // Closes exactly the four elements opened by OpenOptionRow, innermost first.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Restoring happens only for an Excel-value variable code with a report id; any other code
        // leaves the editor blank.
        var variableCode = VariableCode as VariableCodeExcelValue;

        if (variableCode != null && variableCode.ReportId != null)
        {
            SelectedReportId = variableCode.ReportId;

            // On first load WorksheetList is the initial empty list, not the report's collection,
            // so this call clears the sheet and range; that is why they are assigned after it.
            OnReportSelected();

            SelectedSheetId = variableCode.SheetId;

            // Awaited so that NamedRanges is loaded before the saved range is shown.
            await OnSheetSelected();

            Range = variableCode?.Range;
            // The flags are stored as text, and only the exact string "True" turns a flag on,
            // which matches what bool.ToString produces in GetVariableSpec.
            HtmlTable = variableCode?.HtmlTable == bool.TrueString;
            UseCellFormatting = variableCode?.UseCellFormatting == bool.TrueString;
        }

        await base.OnParametersSetAsync();
    }

    public override IVariableCode GetVariableSpec()
    {
        // The booleans are written as "True" or "False" so that OnParametersSetAsync can read them
        // back.
        return new VariableCodeExcelValue
        {
            ReportId = SelectedReportId,
            SheetId = SelectedSheetId,
            Range = Range,
            HtmlTable = HtmlTable.ToString(),
            UseCellFormatting = UseCellFormatting.ToString()
        };
    }

    private void OnReportSelected()
    {
        if (!string.IsNullOrEmpty(SelectedReportId))
        {
            // An id that no report in Job.Reports matches leaves the current worksheet list and
            // selection unchanged.
            var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);

            if (selectedReport != null)
            {
                // Choosing the same report again keeps the sheet and range; switching from report
                // A to report B swaps the collection reference, so the sheet, range and named
                // ranges are cleared.
                if (!ReferenceEquals(WorksheetList, selectedReport.Worksheets))
                {
                    SelectedSheetId = null;
                    Range = string.Empty;
                    NamedRanges = null;
                }

                WorksheetList = selectedReport.Worksheets;
            }
        }
    }

    private async Task OnSheetSelected()
    {
        // Returns without any change if the report or sheet id no longer matches, so any earlier
        // NamedRanges stays in place.
        var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);

        if (selectedReport != null)
        {
            var selectedSheet = selectedReport.Worksheets.FirstOrDefault(x => x.Id == SelectedSheetId);
            if (selectedSheet != null)
            {
                // The metadata covers the whole report's workbook and is then narrowed to one
                // sheet.
                var worksheetMetaData = await _reportParametersDiscoveryService.GetWorksheetMetadata(selectedReport);

                var workbookMetaData = worksheetMetaData;

                if (workbookMetaData != null)
                {
                    // Sheets are matched by name, not by id; if no sheet name matches, NamedRanges
                    // becomes null and the range box offers no options.
                    NamedRanges = workbookMetaData.Worksheets
                        .FirstOrDefault(x => x.SheetName == selectedSheet.Name)?.NamedRanges;
                }
            }
        }
    }
}
