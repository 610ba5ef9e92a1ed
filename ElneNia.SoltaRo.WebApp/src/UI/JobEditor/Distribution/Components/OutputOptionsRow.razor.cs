/*
 * A Blazor component that shows a one-line summary of a job's output options and opens a sidebar
 * editor for them. The summary is rebuilt from five metadata objects read from the Job. Most
 * labels appear only when the job's output-type flags include the matching format. Editing opens
 * OutputOptionsView in a drawer on the same Job. When the drawer closes, the component re-renders,
 * so the summary reflects any changes.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using Model = ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.Components
{
    public partial class OutputOptionsRow : ComponentBase
    {
        [Inject]
        private ISideBarService _sideBarService { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Parameter]
        public Model.JobModelRw Job { get; set; }

        /// <summary>
        /// Labels are collected in a fixed order and joined with ", ". Example: a job flagged for
        /// PDF and CSV, with page numbers on and separator ",", gives "Add Page Numbers, Comma
        /// Delimited". The return type is object, but every path returns a string.
        /// </summary>
        private object GetOutputOptionsDescription()
        {
            JobExcelMetadata excelMetadata = Job.GetMetadata<JobExcelMetadata>();
            JobSortOptionsMetadata sortMetadata = Job.GetMetadata<JobSortOptionsMetadata>();
            JobPDFOptionsMetadata pdfMetadata = Job.GetMetadata<JobPDFOptionsMetadata>();
            JobCSVMetadata csvMetadata = Job.GetMetadata<JobCSVMetadata>();
            JobPowerPointOptionsMetadata pptMetadata = Job.GetMetadata<JobPowerPointOptionsMetadata>();

            // HasFlag tests each format on its own, so a job with several output types gets labels
            // for all of them.
            bool isExcel = Job.OutputFileType.HasFlag(JobStepOutputFileType.ExcelFile);
            bool isPdf = Job.OutputFileType.HasFlag(JobStepOutputFileType.PdfFile);
            bool isCsv = Job.OutputFileType.HasFlag(JobStepOutputFileType.CsvFile);
            bool isPowerPoint = Job.OutputFileType.HasFlag(JobStepOutputFileType.PowerPointFile);

            List<string> description = new();

            if (isPdf && pdfMetadata.AddPageNumbers)
                description.Add("Add Page Numbers");

            if( isPdf && pdfMetadata.AddCoverPage) 
                description.Add("Add Table of Contents");

            // Manual collation is the one option listed whatever the output type is.
            if (sortMetadata.ManualCollation)
                description.Add("Manual Collation");

            if (isPdf && pdfMetadata.LowQualityPdf)
                description.Add("Low-quality PDF");

            // Any setting other than Disabled is shown by its enum display name.
            if (isExcel && excelMetadata.ExcelRemoveFormulas != RemoveFormulasEnum.Disabled)
                description.Add(excelMetadata.ExcelRemoveFormulas.GetDisplayName());

            // Resolution is listed only when it differs from the default, for example "Resolution:
            // 300ppi".
            if (isPowerPoint && pptMetadata.ImagePpi != JobPowerPointOptionsMetadata.DefaultPpi)
                description.Add($"Resolution: {pptMetadata.ImagePpi}ppi");

            if (isPowerPoint && pptMetadata.PdfOutput)
                description.Add($"PowerPoint {(pptMetadata.LowQualityPdf ? "Low-quality PDF" : "PDF")}");

            if (isPowerPoint && pptMetadata.SortSlidesInWorksheetOrder)
                description.Add("PowerPoint Sort Slides");

            if (isPowerPoint && !pptMetadata.MaintainAspectRatio)
                description.Add("Fit PowerPoint images to frames");

            // Only comma and tab separators produce a label. Any other separator adds nothing.
            if( isCsv )
            {
                if (csvMetadata.Separator == ",")
                    description.Add("Comma Delimited");
                if (csvMetadata.Separator == "\t")
                    description.Add("Tab Delimited");
            }

            // When no option applies, a placeholder is shown instead of an empty string.
            if (!description.Any())
                return $"not specified...";

            return string.Join(", ", description);
        }

        private void OnEditOutputOptions()
        {
            try
            {
                // ShowSave is false, so the drawer shows no save button. StateHasChanged as the
                // close callback re-renders this row, which recomputes the description after edits
                // made in the drawer.
                SideBarOptions options = new()
                {
                    ComponentType = typeof(OutputOptionsView),
                    Parameters = new Dictionary<string, object>()
                    {
                        { nameof(OutputOptionsView.Job), Job }
                    },
                    Title = "Edit Output Files",
                    ShowSave = false,
                    CloseCallback = StateHasChanged
                };
                
                _sideBarService.OpenDrawer(options);
            }
            catch ( Exception ex )
            {
                // Errors from opening the drawer are reported to the user rather than thrown out
                // of the click handler.
                _notificationService.ShowError(ex);
            }
        }
    }
}
