/*
 * Lets the user repoint a report whose provider instance id no longer has stored settings to
 * another provider instance of the same provider type. OnInitialized checks the report's provider
 * instance id once. Only when its settings are missing does it load the candidate providers and
 * the jobs that reference the missing id. BuildRenderTree binds a combo box to SelectedProviderId
 * and offers two actions. OnFixReport edits only the open report in memory, while OnFixAll asks
 * for confirmation, closes all open job editors, then rewrites and saves every affected job. Both
 * handlers show their exceptions to the user as notifications.
 */
using CommandLine;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels;
using System.Linq.Expressions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.Components
{
    public class FixReportDialog : ComponentBase, ISideBarHelp
    {
        [Inject] private ISideBarService _sideBarService { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }

        [Inject] private IUserEditJobService _userEditJobService { get; set; }

        [Parameter]
        public TreeReportViewModel ReportViewModel { get; set; }

        [Inject] private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }


        [Inject]
        private ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

        /// <summary>
        /// Sidebar help for ISideBarHelp: the title and URL are empty strings and only the
        /// Documentation text carries content.
        /// </summary>
        public string DocumentationTitle => "";
        public string DocumentationUrl => "";
        public string Documentation => "Reports are loaded using a Report Provider which is defined in Settings. If a Report Provider is deleted then reports which use that provider may no longer be available. Use this tool to load the report from a different provider.";

        /// <summary>
        /// Set once in OnInitialized. When false, only the empty outer div is rendered and the two
        /// lists below stay null.
        /// </summary>
        public bool HasMissingProviderError { get; set; }

        /// <summary>
        /// Jobs with at least one report on the missing provider instance id, each listed once. A
        /// count above 1 shows the job list and the Fix All button, and OnFixAll saves exactly
        /// these jobs.
        /// </summary>
        public List<JobModelRw> JobsWithBadProviderId { get; set; }

        public List<ISourceReportProviderSettings> ReportProviderSettings { get; set; }

        /// <summary>
        /// Holds the ProviderInstanceID of the provider chosen in the combo box and is updated
        /// through ValueChanged. It is null until the user picks one, which both handlers reject.
        /// </summary>
        public string SelectedProviderId { get; set; }

        protected override void OnInitialized()
        {
            // Read before any change is made, so the filters below use the report's original
            // broken type and id.
            var badProviderType = ReportViewModel.ReportModel.File.ProviderType;
            var badProviderInstanceId = ReportViewModel.ReportModel.File.ProviderInstanceId;

            HasMissingProviderError = !_sourceReportRepositoryService.HasSourceReportProviderSettings(badProviderInstanceId);


            if (HasMissingProviderError)
            {
                // Offers only providers whose ProviderType matches the broken report. Providers of
                // any other type are left out of the combo box.
                ReportProviderSettings = _sourceReportRepositoryService.GetSourceReportProviderSettings()
                    .Where(x => x.ProviderType == badProviderType)
                    .ToList();

                // Loads every job and checks all of its reports. A job with two broken reports
                // still appears once, because Any stops at the first match.
                JobsWithBadProviderId = JobDatabaseServiceRw.GetJobs()
                    .Select(x => x.Cast<JobModelRw>())
                    .Where(x => x.Reports.Any(y => y.File.ProviderInstanceId == badProviderInstanceId))
                    .ToList();
            }

            base.OnInitialized();
        }

        private void OnFixReport()
        {
            try
            {
                // The exception is caught below and shown through the notification service, so a
                // missing selection becomes a user message instead of an unhandled error.
                if (string.IsNullOrEmpty(SelectedProviderId))
                {
                    throw new Exception("First select a new report provider.");
                }

                // If no provider settings match the selected id, ?. yields a null display name.
                // Because AllowCustom is false, the combo box only offers ids taken from
                // ReportProviderSettings.
                var displayName = ReportProviderSettings.FirstOrDefault(x => x.ProviderInstanceID == SelectedProviderId)?.RootDisplayName;

                // Changes only the in-memory model of the open report. This method never calls
                // SaveJob.
                ReportViewModel.ReportModel.File.ProviderInstanceId = SelectedProviderId;
                ReportViewModel.ReportModel.File.ProviderRootDisplayName = displayName;

                _sideBarService.CloseDrawer();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        private async Task OnFixAll()
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedProviderId))
                {
                    throw new Exception("First select a new report provider.");
                }

                // If the user declines, the method returns before any editor is closed or any job
                // is changed.
                var confirmResult = await _notificationService.ShowConfirm("Warning", "All open job editors will be closed to perform this action. Do you wish to continue?");

                if (!confirmResult)
                {
                    return;
                }

                // Closes the editors before any job is modified or saved, as the confirmation text
                // tells the user.
                await _userEditJobService.CloseAll(true);

                var oldProviderId = ReportViewModel.ReportModel.File.ProviderInstanceId;
                var displayName = ReportProviderSettings.FirstOrDefault(x => x.ProviderInstanceID == SelectedProviderId)?.RootDisplayName;

                foreach (var jobModel in JobsWithBadProviderId)
                {
                    foreach (var reportModel in jobModel.Reports)
                    {
                        // Only reports that point at the old id are changed, and the job's other
                        // reports are kept. For example, a job with three reports and one broken
                        // report gets a single update.
                        if (reportModel.File.ProviderInstanceId == oldProviderId)
                        {
                            reportModel.File.ProviderInstanceId = SelectedProviderId;
                            reportModel.File.ProviderRootDisplayName = displayName;
                        }
                    }

                    // Each job is saved once, after all of its reports are updated. If a save
                    // throws, the loop stops: jobs saved earlier keep their changes and the rest
                    // are not saved.
                    JobDatabaseServiceRw.SaveJob(jobModel);
                }

                _sideBarService.CloseDrawer();

                // The number shown counts jobs, not reports. Two jobs with three broken reports
                // between them give "2 job(s) fixed."
                await _notificationService.ShowAlert("Information", $"{JobsWithBadProviderId.Count} job(s) fixed.");
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The outer container is always emitted. All of its content depends on
            // HasMissingProviderError.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-container fixreport-editor");

            if (HasMissingProviderError)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "editor-header");
                builder.AddContent(4, "The report '");
                builder.AddContent(5, ReportViewModel.Name);
                builder.AddContent(6, "' references a file provider that no longer exists. Choose a new file provider for this report.");
                builder.CloseElement();

                // TextField and ValueField name properties of ISourceReportProviderSettings.
                // Value, ValueChanged and ValueExpression together form the two-way binding to
                // SelectedProviderId.
                builder.OpenComponent<TelerikComboBox<ISourceReportProviderSettings, string>>(7);
                builder.AddComponentParameter(8, "Class", "fixreport-provider-list");
                builder.AddComponentParameter(9, "Data", ReportProviderSettings);
                builder.AddComponentParameter(10, "TextField", "RootDisplayName");
                builder.AddComponentParameter(11, "ValueField", "ProviderInstanceID");
                builder.AddComponentParameter(12, "Placeholder", "Choose a Report Provider");
                builder.AddComponentParameter(13, "Filterable", true);
                builder.AddComponentParameter(14, "AllowCustom", false);
                builder.AddComponentParameter(15, "FillMode", "outline");
                builder.AddComponentParameter(16, "Value", SelectedProviderId);
                builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedProviderId = value));
                builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => SelectedProviderId));
                builder.CloseComponent();

                // Shows the job list only when more than one job is affected. The Fix All button
                // below uses the same condition.
                if (JobsWithBadProviderId.Count > 1)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "fixreport-provider-broken-container");

                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "fixreport-provider-broken-header");
                    builder.AddMarkupContent(23, "The following ");
                    builder.AddContent(24, JobsWithBadProviderId.Count);
                    builder.AddMarkupContent(25, " job(s) are broken for same reason. You can choose to fix just this report or all reports for all jobs.");
                    builder.CloseElement();

                    builder.OpenElement(27, "ul");
                    builder.AddAttribute(28, "class", "fixreport-provider-broken-list");
                    // Each li reuses sequence number 29. Blazor matches these repeated items by
                    // their position when it compares renders.
                    foreach (var job in JobsWithBadProviderId)
                    {
                        builder.OpenElement(29, "li");
                        builder.AddContent(30, job.Path);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "fixreport-provider-broken-commands");

                builder.OpenComponent<TelerikButton>(33);
                builder.AddComponentParameter(34, "Class", "run-job-button");
                builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFixReport));
                builder.AddComponentParameter(36, "Title", "Fix Report");
                builder.AddComponentParameter(37, "FillMode", "flat");
                builder.AddComponentParameter(38, "Rounded", "lg");
                builder.AddComponentParameter(39, "Size", "lg");
                // The button's label is passed as a ChildContent RenderFragment holding an icon
                // and a text span.
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(41, "<i class=\"fa far fa-wrench\"></i>");
                    content.AddMarkupContent(42, "<span>Fix Report</span>");
                }));
                builder.CloseComponent();

                if (JobsWithBadProviderId.Count > 1)
                {
                    builder.OpenComponent<TelerikButton>(43);
                    builder.AddComponentParameter(44, "Class", "run-job-button");
                    builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFixAll));
                    builder.AddComponentParameter(46, "Title", "Fix All");
                    builder.AddComponentParameter(47, "FillMode", "flat");
                    builder.AddComponentParameter(48, "Rounded", "lg");
                    builder.AddComponentParameter(49, "Size", "lg");
                    builder.AddAttribute(50, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddMarkupContent(51, "<i class=\"fa far fa-screwdriver-wrench\"></i>");
                        content.AddMarkupContent(52, "<span>Fix All</span>");
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
