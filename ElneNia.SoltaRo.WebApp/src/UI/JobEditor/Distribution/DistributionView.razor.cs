/*
 * Code-behind for a Blazor component that edits a job's distribution settings. On initialization
 * it builds the option lists the view binds to: destination types from the enabled distribution
 * plugins, a fixed set of output file formats, and contact-mapping choices. SelectedFileType
 * converts between the job's combined OutputFileType flags and a list suited to multi-select
 * binding. Two handlers pick or clear the job's PowerPoint template through a dialog. Failures in
 * initialization and in the handlers are reported through the notification service instead of
 * propagating. Job must be set before initialization, because OnInitialized and SelectedFileType
 * read it directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.Components;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution
{
    public partial class DistributionView
    {
        [Parameter]
        public JobEditItem JobEditItem { get; set; }

        [Parameter]
        public JobModelRw Job { get; set; }

        [Inject] private IContactService _contactService { get; set; }
        [Inject] private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }
        [Inject] private ILogger<DistributionView> _logger { get; set; }
        [Inject] private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }
        [Inject] private IDebugSettingsService _debugSettings { get; set; }
        [Inject] private IDialogService _dialogService { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] IDatasourceRepositoryService _storedConnectionService { get; set; }
        [Inject] private IDistributorRepositoryService _distributorRepositoryService { get; set; }

        public bool PillMode { get; set; } = true;


        public List<FileFormatOption> FileTypes { get; set; } = new List<FileFormatOption>();
        /// <summary>
        /// Getter keeps each option whose Value flag is set on the job; for example, OutputFileType
        /// Excel|PDF yields [Excel, PDF] in FileTypes order. Setter ORs the chosen flags starting
        /// from default, so an empty list clears the field to default.
        /// </summary>
        public List<JobStepOutputFileType> SelectedFileType
        {
            get
            {
                // Only values listed in FileTypes are returned, so flags set on the job without a
                // matching option never appear in the list.
                return FileTypes.Where(x => Job.OutputFileType.HasFlag(x.Value)).Select(x => x.Value).ToList();
            }
            set
            {
                Job.OutputFileType = value.Aggregate(default(JobStepOutputFileType), (current, flag) => current | flag);
            }
        }

        public List<DestinationTypeOption> DestinationTypes { get; set; } = new List<DestinationTypeOption>();

        public JobContactMappingMetadata ContactMappingMetadata { get; set; }
        public List<ContactMappingOption> ContactMappingOptions { get; set; } = new List<ContactMappingOption>();
        protected override void OnInitialized()
        {
            try
            {
                // The same plugin list is reused below to add each plugin's fields as
                // contact-mapping options.
                var enabledPlugins = PluginFactoryService.GetEnabledPluginDistributionInfos(_distributorRepositoryService);
                DestinationTypes = enabledPlugins.Select(x => new DestinationTypeOption(x.DistributionId, x.DistributionName)).ToList();

                FileTypes = new List<FileFormatOption>
                {
                    new FileFormatOption(JobStepOutputFileType.Excel, "Excel"),
                    new FileFormatOption(JobStepOutputFileType.PDF, "PDF"),
                    new FileFormatOption(JobStepOutputFileType.Powerpoint, "PowerPoint"),
                    new FileFormatOption(JobStepOutputFileType.CSV, "CSV")
                };

                ContactMappingMetadata = Job.GetMetadata<JobContactMappingMetadata>();

                // fill select contacts options mapping
                // add default/simple options
                var allContacts = _contactService.GetContacts().OrderBy(x => x.Name).ToList();

                // Field names are collected from every contact and deduplicated, so a field
                // present on many contacts is offered once.
                var availableHeaders = allContacts.SelectMany(x => x.GetCustomFieldNames()).Distinct().ToList();

                // Ids have three pipe-separated parts: kind, source and field. The built-in Name
                // entry uses NAME for both kind and source.
                ContactMappingOptions = new List<ContactMappingOption>
                {
                        new ContactMappingOption("NAME|NAME|Name", "Name"),
                };


                foreach (var plugin in enabledPlugins)
                {
                    foreach (var field in plugin.Fields)
                    {
                        // A plugin with DistributionId "x" and field Id "y" produces the Id
                        // "DISTRIBUTOR|x|y", shown with the field's Display text.
                        ContactMappingOptions.Add(new ContactMappingOption("DISTRIBUTOR|" + plugin.DistributionId + "|" + field.Id, field.Display));
                    }
                }

                foreach (var header in availableHeaders)
                {
                    // Custom fields use CUSTOM as both kind and source, so a header "Region"
                    // becomes "CUSTOM|CUSTOM|Region".
                    ContactMappingOptions.Add(new ContactMappingOption("CUSTOM|CUSTOM|" + header, header));
                }

            }
            catch (Exception ex)
            {
                // Lists assigned before the failure keep their new values; later ones keep
                // whatever they held before.
                _notificationService.ShowError(ex);
            }

            // Runs after the catch, so the base initialization still happens when option building
            // fails.
            base.OnInitialized();
        }

        private void OnClearPowerPointTemplate()
        {
            try
            {
                Job.PowerPointTemplateFile = null;
            }
            catch ( Exception ex )
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task OnEditPowerPointTemplate()
        {
            try
            {
                // Awaiting Result waits until the dialog closes. The parameters limit the dialog
                // to a single PowerPoint file.
                var dialog = await _dialogService.Show<SelectReportDialog>("Select a PowerPoint File", new DialogParameters
                {
                    { "AllowMultiSelect", false },
                    { "FileFilters", new List<ReportSourceFileType> { ReportSourceFileType.PowerPoint } },
                }, new DialogOptions()
                {
                    FullWidth = true,
                    BackdropClick = true,
                    CloseOnEscapeKey = true
                }).Result;

                // Cancelling returns early and leaves the current template unchanged.
                if (dialog.Canceled == true)
                    return;

                // Returns unless the dialog returned CompleteEventArgs with Success set.
                if (dialog.Data is not SelectReportDialog.CompleteEventArgs results || !results.Success)
                    return;

                // Multi-select is off, so at most the first file is used. An empty selection
                // returns with no change.
                var file = results.ReportFiles.FirstOrDefault();

                if (file == null)
                    return;

                // The chosen file is wrapped in a SourceFileDescriptor before it is stored on the
                // job.
                Job.PowerPointTemplateFile = new SourceFileDescriptor(file);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Pairs one output-format flag with the label the view shows for it.
        /// </summary>
        public class FileFormatOption
        {
            public JobStepOutputFileType Value { get; set; }
            public string Text { get; set; }

            public FileFormatOption(JobStepOutputFileType value, string text)
            {
                Value = value;
                Text = text;
            }
        }

        /// <summary>
        /// Pairs a plugin's DistributionId with its display name.
        /// </summary>
        public class DestinationTypeOption
        {
            public string Value { get; set; }
            public string Text { get; set; }

            public DestinationTypeOption(string value, string text)
            {
                Value = value;
                Text = text;
            }
        }

        /// <summary>
        /// Id holds the pipe-separated kind|source|field key built in OnInitialized, and Text is
        /// its label.
        /// </summary>
        public class ContactMappingOption
        {
            public ContactMappingOption(string id, string text)
            {
                Id = id;
                Text = text;
            }

            public string Id { get; set; }
            public string Text { get; set; }
            
        }

        /// <summary>
        /// Declared in ascending order with no explicit values, so Low, Normal and High are 0, 1
        /// and 2.
        /// </summary>
        public enum EmailPriority
        { 
            Low,
            Normal,
            High
        }
    }
}
