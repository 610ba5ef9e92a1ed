/*
 * A Blazor component for editing how a job's files are distributed. Each time its Job parameter is
 * set, it loads the job's file-distribution and contact-mapping metadata. The add and remove
 * handlers then change the additional-file collection of that same metadata object, so the edits
 * land on the Job itself. The combine-files flag is not a field: it is stored as text in the job's
 * distributor storage bag, under the email distributor's ID. Sidebar help text comes from the
 * ISideBarHelp properties.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Model = ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.Components
{
    public partial class DistributionOptionsView : ComponentBase, ISideBarHelp
    {
        public const string HELP_TEXT = "Worksheets can be renamed by SoltaRo, which is necessary when parameters are used to replicate worksheets. Literal text can be used to name the worksheet using text combined with the parameter values for this worksheet. A cell reference my be used to rename the worksheet based on an Excel cell formula post calculation.";

        public const string HELP_LINK = "https://docs.vendor.example/soltaro/";

        [Inject]
        private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

        [Inject]
        private IDialogService _dialogService { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Parameter]
        public Model.JobModelRw Job { get; set; }

        public JobFileDistributionMetadata JobFileMetadata { get; set; }
        public JobContactMappingMetadata ContactMappingMetadata { get; set; }

        public string AdditionalFiles { get; set; }
        /// <summary>
        /// The value round-trips as text. A getter returns false when the entry is missing or
        /// unparsable, because TryParse then leaves allowCombine false. The setter writes
        /// bool.ToString output, "True" or "False", which TryParse reads back correctly.
        /// </summary>
        public bool AllowCombineFiles
        {
            get
            {
                bool.TryParse(Job.DistributorMetadata.GetStorageBagValue(EmailDistributor.DistributorID, nameof(AllowCombineFiles)), out bool allowCombine);
                return allowCombine;
            }
            set
            {
                Job.DistributorMetadata.SetStorageBagValue(EmailDistributor.DistributorID, nameof(AllowCombineFiles), value.ToString());
            }
        }

        public string DocumentationTitle => "Set options for the distribution of files.";

        public string DocumentationUrl => "";

        public string Documentation => "Additional Files are external files (of any type) to be include as part of the distribution. " +
                        "The Zip Files option is used to compress and archive files before sending, useful for sending a large file or many files. ";

        protected override void OnParametersSet()
        {
            // Reloading on every parameter set keeps both metadata references tied to the current
            // Job if the parent passes a different one.
            JobFileMetadata = Job.GetMetadata<JobFileDistributionMetadata>();
            ContactMappingMetadata = Job.GetMetadata<JobContactMappingMetadata>();
            base.OnParametersSet();
        }

        private void OnRemoveFile(SourceFileDescriptor file)
        {
            // Removes the descriptor from the same collection that AddFiles appends to.
            JobFileMetadata.AdditionalFiles.Remove(file);
        }

        private async Task AddFiles()
        {
            try
            {
                // Awaiting the dialog's Result waits until the user closes it. Multi-select is
                // enabled, and an empty filter list is passed.
                DialogResult result = await _dialogService.Show<SelectReportDialog>("Select Files", new DialogParameters
                    {
                        { nameof(SelectReportDialog.AllowMultiSelect), true },
                        { nameof(SelectReportDialog.FileFilters), new List<ReportSourceFileType>() }
                    },
                    new DialogOptions()
                    {
                        FullWidth = true,
                        BackdropClick = true,
                        CloseOnEscapeKey = true
                    }
                ).Result;

                // Each of these three guards (cancelled, unexpected result data, unsuccessful
                // selection) returns without touching AdditionalFiles.
                if (result.Canceled)
                    return;

                if (result.Data is not SelectReportDialog.CompleteEventArgs args)
                    return;

                if (!args.Success)
                    return;

                // Each chosen report file is wrapped in a new descriptor. Nothing checks for
                // duplicates, so choosing a file that is already listed adds it a second time.
                List<SourceFileDescriptor> files = args.ReportFiles.Select(x => new SourceFileDescriptor(x)).ToList();

                JobFileMetadata.AdditionalFiles.AddRange(files);
            }
            catch (Exception ex)
            {
                // Any failure from the dialog or the conversion is shown to the user, so it does
                // not escape the event handler.
                _notificationService.ShowError(ex);
            }
        }
    }
}
