/*
 * Renders a Blazor editor for an Excel screenshot variable: a table of Telerik controls for
 * report, worksheet, range, scale, image format and transparency. Choices cascade. Picking a
 * report swaps in that report's worksheet list. Picking a sheet loads its named ranges from the
 * discovery service. OnParametersSetAsync restores saved values in that same report-then-sheet
 * order, and GetVariableSpec turns the fields back into a VariableCodeExcelScreenshot, storing the
 * scale and transparency as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;

namespace ElneNia.SoltaRo.WebApp.UI.Variables
{
    /// <summary>
    /// Editor view that also supplies the sidebar help text through the ISideBarHelp properties at
    /// the end.
    /// </summary>
    public class VariableExcelScreenshotEditorView : VariableEditorBase, ISideBarHelp
    {
        /// <summary>
        /// Used only by OnSheetSelected, to read workbook metadata that holds each sheet's named
        /// ranges.
        /// </summary>
        [Inject] private IReportParametersDiscoveryService _reportParametersDiscoveryService { get; set; }
        /// <summary>
        /// ImageType starts as an empty string, so no format is selected until the user picks one
        /// or a saved value is loaded.
        /// </summary>
        public List<string> ImageFormats { get; set; } = new List<string> { "Bmp", "Gif", "Jpeg", "Png" };
        /// <summary>
        /// Replaced by the selected report's own Worksheets collection, so OnReportSelected can
        /// tell a report change by comparing references.
        /// </summary>
        public IEnumerable<WorksheetModel> WorksheetList { get; set; } = new List<WorksheetModel>();
        /// <summary>
        /// Stays null until a matching sheet's metadata is found, and is reset to null when the
        /// report changes.
        /// </summary>
        public List<string> NamedRanges { get; set; }

        public string SelectedReportId { get; set; }
        public string SelectedSheetId { get; set; }
        /// <summary>
        /// Percentage, 100 by default; the numeric box limits edits to 10–400.
        /// </summary>
        public int Scale { get; set; } = 100;
        public string Range { get; set; } = string.Empty;
        public string ImageType { get; set; } = string.Empty;
        public bool ImageTransparency { get; set; }

        /// <summary>
        /// The render tree is built by hand, so each sequence number must stay the same across
        /// renders for diffing to match. Each section uses its own block of ten numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "style", "width:100%");

            // Report
            builder.AddMarkupContent(10, CategoryRow("Report"));
            // Opens the row, cell and two divs that CloseOptionRow closes after the control.
            OpenOptionRow(builder, 11, "editor-control ");
            builder.OpenComponent<TelerikDropDownList<ReportModel, string>>(20);
            builder.AddAttribute(21, "Data", Job.Reports);
            // OnReportSelected reads SelectedReportId, so it depends on the ValueChanged callback
            // below having stored the new value.
            builder.AddAttribute(22, "OnChange", EventCallback.Factory.Create<object>(this, OnReportSelected));
            builder.AddAttribute(23, "DefaultText", "Select Report");
            builder.AddAttribute(24, "TextField", "Name");
            builder.AddAttribute(25, "ValueField", "Id");
            builder.AddAttribute(26, "Width", "100%");
            builder.AddAttribute(27, "Value", SelectedReportId);
            builder.AddAttribute(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedReportId = value));
            // Two-way binding here is written out as Value, ValueChanged and ValueExpression, the
            // same three parts that @bind-Value produces.
            builder.AddAttribute(29, "ValueExpression", (Expression<Func<string>>)(() => SelectedReportId));
            builder.CloseComponent();
            CloseOptionRow(builder);

            // Worksheet
            builder.AddMarkupContent(30, CategoryRow("Worksheet"));
            // Adds only a CSS class and does not set Enabled; with no report, the class becomes
            // "editor-control disabled".
            OpenOptionRow(builder, 31, "editor-control " + (string.IsNullOrEmpty(SelectedReportId) ? "disabled" : ""));
            builder.OpenComponent<TelerikDropDownList<WorksheetModel, string>>(40);
            builder.AddAttribute(41, "Data", WorksheetList);
            builder.AddAttribute(42, "OnChange", EventCallback.Factory.Create<object>(this, OnSheetSelected));
            builder.AddAttribute(43, "DefaultText", "Select Worksheet");
            builder.AddAttribute(44, "TextField", "Name");
            builder.AddAttribute(45, "ValueField", "Id");
            builder.AddAttribute(46, "Width", "100%");
            builder.AddAttribute(47, "Value", SelectedSheetId);
            builder.AddAttribute(48, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedSheetId = value));
            builder.AddAttribute(49, "ValueExpression", (Expression<Func<string>>)(() => SelectedSheetId));
            builder.CloseComponent();
            CloseOptionRow(builder);

            // Range
            builder.AddMarkupContent(50, CategoryRow("Range"));
            OpenOptionRow(builder, 51, "editor-control " + (string.IsNullOrEmpty(SelectedSheetId) ? "disabled" : ""));
            builder.OpenComponent<TelerikComboBox<string, string>>(60);
            builder.AddAttribute(61, "Id", "rangeCombobox");
            // NamedRanges may be null before a sheet is chosen. AllowCustom still lets the user
            // type a cell address that is not a named range.
            builder.AddAttribute(62, "Data", NamedRanges);
            builder.AddAttribute(63, "AllowCustom", true);
            builder.AddAttribute(64, "ShowClearButton", false);
            builder.AddAttribute(65, "FillMode", "outline");
            builder.AddAttribute(66, "Width", "100%");
            builder.AddAttribute(67, "Value", Range);
            builder.AddAttribute(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Range = value));
            builder.AddAttribute(69, "ValueExpression", (Expression<Func<string>>)(() => Range));
            builder.CloseComponent();
            CloseOptionRow(builder);

            // Image Scale
            builder.AddMarkupContent(70, CategoryRow("Image Scale"));
            // Only this row passes a row style, which lands at sequence 72 inside OpenOptionRow.
            OpenOptionRow(builder, 71, "editor-control", "padding-left: 43px");
            builder.OpenComponent<TelerikNumericTextBox<int>>(80);
            builder.AddAttribute(81, "Min", 10);
            builder.AddAttribute(82, "Max", 400);
            builder.AddAttribute(83, "Value", Scale);
            builder.AddAttribute(84, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Scale = value));
            builder.AddAttribute(85, "ValueExpression", (Expression<Func<int>>)(() => Scale));
            builder.CloseComponent();
            CloseOptionRow(builder);

            // Image Format
            builder.AddMarkupContent(90, CategoryRow("Image Format"));
            OpenOptionRow(builder, 91, "editor-control");
            builder.OpenComponent<TelerikDropDownList<string, string>>(100);
            builder.AddAttribute(101, "Id", "screenShotDropDownList");
            builder.AddAttribute(102, "Data", ImageFormats);
            builder.AddAttribute(103, "FillMode", "outline");
            builder.AddAttribute(104, "Width", "100%");
            builder.AddAttribute(105, "Value", ImageType);
            builder.AddAttribute(106, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ImageType = value));
            builder.AddAttribute(107, "ValueExpression", (Expression<Func<string>>)(() => ImageType));
            builder.CloseComponent();
            CloseOptionRow(builder);

            // Transparency
            OpenOptionRow(builder, 111, "editor-control");
            builder.OpenComponent<TelerikCheckBox<bool>>(120);
            builder.AddAttribute(121, "Id", "ckHtmlTable");
            builder.AddAttribute(122, "Value", ImageTransparency);
            builder.AddAttribute(123, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ImageTransparency = value));
            builder.AddAttribute(124, "ValueExpression", (Expression<Func<bool>>)(() => ImageTransparency));
            builder.CloseComponent();
            builder.AddMarkupContent(125, "<label for=\"ckHtmlTable\">Transparent Image</label>");
            CloseOptionRow(builder);

            // Closes the table, then the outer container div, in reverse order of opening.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds a two-column header row as a raw markup string, so the text is inserted as HTML.
        /// </summary>
        private static string CategoryRow(string text)
        {
            return "<tr class=\"category-row\"><td colspan=\"2\"><div class=\"category-text\">" + text + "</div></td></tr>";
        }

        /// <summary>
        /// Uses sequence through sequence+8. For example, 11 covers 11–19 and the control then
        /// starts at 20. The style attribute keeps its fixed number sequence+1 even when it is
        /// omitted.
        /// </summary>
        private static void OpenOptionRow(RenderTreeBuilder builder, int sequence, string controlClass, string rowStyle = null)
        {
            builder.OpenElement(sequence, "tr");
            if (rowStyle != null)
                builder.AddAttribute(sequence + 1, "style", rowStyle);
            builder.AddAttribute(sequence + 2, "class", "option-row");
            builder.OpenElement(sequence + 3, "td");
            builder.AddAttribute(sequence + 4, "class", "value-container");
            builder.OpenElement(sequence + 5, "div");
            builder.AddAttribute(sequence + 6, "class", "editor-field");
            builder.OpenElement(sequence + 7, "div");
            builder.AddAttribute(sequence + 8, "class", controlClass);
        }

        /// <summary>
        /// Closes the two divs, the td and the tr opened by OpenOptionRow, so each call must pair
        /// with exactly one open.
        /// </summary>
        private static void CloseOptionRow(RenderTreeBuilder builder)
        {
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Restores saved state only for a screenshot spec that has a report id; otherwise the
        /// defaults stay.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (VariableCode is VariableCodeExcelScreenshot variableCodeExcelChart && variableCodeExcelChart.ReportId != null)
            {
                SelectedReportId = variableCodeExcelChart.ReportId;
                // sets the worksheet list too
                OnReportSelected();

                // Set after OnReportSelected, because on first load WorksheetList is still the
                // initial empty list, so that call clears the sheet, range and named ranges.
                SelectedSheetId = variableCodeExcelChart.SheetId;
                await OnSheetSelected();

                // Also set after the report and sheet steps, which would otherwise overwrite it
                // with an empty string.
                Range = variableCodeExcelChart?.Range;
                // A missing or non-numeric saved scale leaves the current value: "150" gives 150,
                // while "abc" keeps 100.
                if (Int32.TryParse(variableCodeExcelChart?.Scale, out int s))
                {
                    Scale = s;
                }

                ImageType = variableCodeExcelChart.ImageType;
                // If ImageTransparency equals "True" then the selected checkbox must equal true too.
                ImageTransparency = variableCodeExcelChart.ImageTransparency == bool.TrueString;
            }

            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Does nothing when the id is empty or matches no report. Selecting the same report again
        /// keeps the sheet and range, because the worksheet list is the same object.
        /// </summary>
        private void OnReportSelected()
        {
            if (!String.IsNullOrEmpty(SelectedReportId))
            {
                var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);
                if(selectedReport != null)
                {
                    // Another report's sheet, range and names do not carry over.
                    if (!ReferenceEquals(WorksheetList, selectedReport.Worksheets))
                    {
                        SelectedSheetId = null;
                        Range = string.Empty;
                        NamedRanges = null;
                    }

                    // Stored after the comparison above, so the next call compares against this
                    // report's list.
                    WorksheetList = selectedReport.Worksheets;
                }
            }
        }
        
        /// <summary>
        /// Fetches metadata again on every call and matches the metadata sheet by name, not by Id.
        /// If no sheet matches, NamedRanges keeps its previous value.
        /// </summary>
        private async Task OnSheetSelected()
        {
            var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);
            if (selectedReport != null)
            {
                var selectedSheet = selectedReport.Worksheets.FirstOrDefault(x => x.Id == SelectedSheetId);
                if (selectedSheet != null)
                {
                    WorkbookVariableItem reportVarItems = await _reportParametersDiscoveryService.GetWorksheetMetadata(selectedReport);
                    // If the service returns null, the null-conditional leaves sheetNamedRanges
                    // null and NamedRanges unchanged.
                    var sheetNamedRanges = reportVarItems?.Worksheets.FirstOrDefault(x => x.SheetName == selectedSheet.Name);
                    if (sheetNamedRanges != null)
                        NamedRanges = sheetNamedRanges.NamedRanges;
                }
            }
        }

        /// <summary>
        /// bool.ToString yields "True" or "False", which matches the bool.TrueString check on load.
        /// Scale is written as decimal text that Int32.TryParse reads back.
        /// </summary>
        public override IVariableCode GetVariableSpec()
        {
            return new VariableCodeExcelScreenshot()
            {
                ReportId = SelectedReportId,
                SheetId = SelectedSheetId,
                Range = this.Range,
                ImageType = this.ImageType,
                ImageTransparency = this.ImageTransparency.ToString(),
                Scale = this.Scale.ToString()
            };
        }

        /// <summary>
        /// These three properties fill the sidebar help panel; the URL is left empty.
        /// </summary>
        public string DocumentationTitle { get => "Configure a Screenshot variable."; }
        public string DocumentationUrl { get => ""; }
        public string Documentation { get => "To insert a screenshot, first select the report and worksheet. The image is then identified by selecting a range.  Screenshots that are captured during job calculation may need different scaling in the message body vs. the attached file. After reviewing job output, these screenshots can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage."; }

    }
}
