/*
 * Backs a Blazor editor in which a user picks a report and worksheet, then names a chart either
 * directly or by a range, and sets an image scale. OnParametersSetAsync loads an existing
 * VariableCodeExcelChart by replaying the same steps as the UI: report, then sheet, then reference
 * and scale. GetVariableSpec turns the current properties back into a new spec. Choosing a report
 * fills WorksheetList, and choosing a sheet asks the discovery service for that sheet's named
 * ranges and chart names.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Variables
{
    public partial class VariableExcelChartEditorView : VariableEditorBase, ISideBarHelp
    {
        /// <summary>
        /// Used only when a sheet is selected, to read the workbook's metadata.
        /// </summary>
        [Inject]
        private IReportParametersDiscoveryService _reportParametersDiscoveryService { get; set; }

        public List<string> NamedRanges { get; set; }
        public List<string> ChartNames { get; set; }
        public IEnumerable<WorksheetModel> WorksheetList { get; set; } = new List<WorksheetModel>();

        public string SelectedReportId { get; set; }
        public string SelectedSheetId { get; set; }
        public string ChartName { get; set; }
        /// <summary>
        /// Percentage size for the captured chart image, with 100 as the starting value.
        /// </summary>
        public int Scale { get; set; } = 100;
		public string Range { get; set; } = string.Empty;

		public string DocumentationTitle => "Configure a Chart variable.";
		public string DocumentationUrl => "";

		public string Documentation => 

			$"To insert a chart, first select the report and worksheet. " +
			$"The chart is then identified by either selecting its name or a range that contains its name.  " +

			$"Charts that are captured during job calculation may need different scaling in the message body vs. the attached file. " +
			$"After reviewing job output, these charts can be scaled up or down in size using the Image Scale option. This setting is adjusted by percentage.";

		private string _referenceType = "range";
        /// <summary>
        /// Any value other than "range" clears Range, so normally only one of Range or ChartName
        /// stays set; for example, setting "chart" empties Range.
        /// </summary>
        public string ReferenceType
        {
            get => _referenceType;
            set
            {
                _referenceType = value;

                if (_referenceType == "range")
                    ChartName = string.Empty;
                else
                    Range = string.Empty;
            }
        }

        protected override void OnInitialized()
        {
            // Assigned through the property rather than the field, so the setter also empties
            // ChartName at startup.
            ReferenceType = "range";
            base.OnInitialized();
        }


        protected override async Task OnParametersSetAsync()
        {
            var codeSpec = VariableCode as VariableCodeExcelChart;

            if (codeSpec != null && codeSpec.ReportId is not null)
            {
                SelectedReportId = codeSpec.ReportId;
                // This call can reset the sheet, range and chart name when the report changes, so
                // the stored values are assigned only after it.
                OnReportSelected();

                SelectedSheetId = codeSpec.SheetId;
                await OnSheetSelected();

                // A non-empty stored range selects "range", otherwise "chart"; the setter then
                // clears the other field, which the next two lines refill from the spec.
                ReferenceType = !string.IsNullOrEmpty(codeSpec.Range) ? "range" : "chart";

                Range = codeSpec?.Range;
                ChartName = codeSpec?.ChartName;
                
                // If the stored scale is missing or not an integer, the previous value stays (100
                // by default), while "150" becomes 150.
                if (int.TryParse(codeSpec?.Scale, out var result))
                {
                    Scale = result;
                }
            }
            await base.OnParametersSetAsync();
        }

        public override IVariableCode GetVariableSpec()
        {
            // Scale is saved as text, so 100 becomes "100", which is the form TryParse reads back
            // on load.
            return new VariableCodeExcelChart() { ReportId = SelectedReportId, SheetId = SelectedSheetId, Range = Range, ChartName = ChartName, Scale=Scale.ToString() };
        }

        private void OnReportSelected()
        {
            if (!string.IsNullOrEmpty(SelectedReportId))
            {
                var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);
                if (selectedReport != null)
                {
                    // Another report's sheet, range and names do not carry over.
                    if (!ReferenceEquals(WorksheetList, selectedReport.Worksheets))
                    {
                        SelectedSheetId = null;
                        Range = string.Empty;
                        ChartName = string.Empty;
                        NamedRanges = null;
                        ChartNames = null;
                    }

                    // Stored even when the list is the same object, so re-selecting the same
                    // report keeps the current sheet and names.
                    WorksheetList = selectedReport.Worksheets;
                }
            }
        }

        private async Task OnSheetSelected()
        {
            var selectedReport = Job.Reports.FirstOrDefault(x => x.Id == SelectedReportId);

            if (selectedReport != null)
            {
                var worksheet = selectedReport.Worksheets.FirstOrDefault(x => x.Id == SelectedSheetId);

                if (worksheet != null)
                {
                    // Metadata covers the whole workbook, and the sheet entry is then matched by
                    // Name rather than Id.
                    var response = await _reportParametersDiscoveryService.GetWorksheetMetadata(selectedReport);

                    var workbookMetadata = response;

                    if (workbookMetadata != null)
                    {
                        var worksheetMetadata = workbookMetadata.Worksheets.FirstOrDefault(x => x.SheetName == worksheet.Name);

                        // When no entry matches, NamedRanges and ChartNames keep their earlier
                        // values.
                        if (worksheetMetadata != null)
                        {
                            NamedRanges = worksheetMetadata.NamedRanges;
                            ChartNames = worksheetMetadata.Charts;
                        }
                    }
                }
            }
        }
    }
}
