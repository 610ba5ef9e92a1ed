/*
 * Lays out the activity page as a Telerik tab strip with three tabs: running jobs, hold for
 * delivery and history. The running tab holds ActivityRunningView with its own badge component.
 * The two history tabs share ActivityHistoryView and differ only by grid mode. This component
 * computes the badge counts for those two tabs from the job history provider. It recomputes them
 * when the provider raises OnHistoryChanged, and drops the subscription in Dispose.
 */
#pragma warning disable 1591

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.JSInterop;
    using Telerik.Blazor.Components;
    using BusinessLayer.AppServices.Execution.Runner.Interfaces;
    using BusinessLayer.AppServices.Storage.Repositories.Interfaces;
    using BusinessLayer.Database;
    using MudBlazor;
    using Plugin.Common.Application.Settings;
    using Web.Common.UI.License;
    using Web.Common.UI.Notification;

    public class ActivityView : ComponentBase, IDisposable
    {
        public int WritebackCount { get; set; }

        public int HistoryCount { get; set; }

        public int HoldForDeliveryCount { get; set; }

        /* Services */
        [Inject]
        private IJobHistoryRepositoryService _jobExecutionHistoryProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private ISettingsRepositoryService _settingsService { get; set; }

        [Inject]
        private IServerLicenseProvider _serverLicenseProvider { get; set; }

        [Inject]
        private IJobInfoFactory _jobInfoFactory { get; set; }

        [Inject]
        private IJSRuntime JsRuntime { get; set; }


        [Inject]
        private IDialogService _dialogService { get; set; }

        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Inject]
        private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }

        #region Layout

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "Id", "activityview-div-main");
            builder.AddAttribute(2, "class", "job-activity-container");

            builder.OpenComponent<TelerikTabStrip>(3);
            builder.AddAttribute(4, "Class", "job-activity-tabstrip");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildTabs);
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildTabs(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TabStripTab>(0);
            builder.AddAttribute(1, "Title", "Running Jobs");
            // The running-jobs header delegates to RunningJobsTabBadge, so its count comes from
            // that component rather than from the counts held here.
            builder.AddAttribute(2, "HeaderTemplate", (RenderFragment)(header =>
            {
                header.OpenComponent<RunningJobsTabBadge>(0);
                header.CloseComponent();
            }));
            builder.AddAttribute(3, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<ActivityRunningView>(0);
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<TabStripTab>(4);
            builder.AddAttribute(5, "Title", "Hold for Delivery");
            builder.AddAttribute(6, "HeaderTemplate", (RenderFragment)(header =>
                BuildTabHeader(header, "fa far fa-paper-plane", "Hold for Delivery", HoldForDeliveryCount)));
            builder.AddAttribute(7, "Content", (RenderFragment)(content =>
                BuildHistoryView(content, ActivityHistoryView.HistoryGridModeEnum.HoldForDelivery)));
            builder.CloseComponent();

            builder.OpenComponent<TabStripTab>(8);
            builder.AddAttribute(9, "Title", "History");
            builder.AddAttribute(10, "HeaderTemplate", (RenderFragment)(header =>
                BuildTabHeader(header, "fa far fa-history", "History", HistoryCount)));
            builder.AddAttribute(11, "Content", (RenderFragment)(content =>
                BuildHistoryView(content, ActivityHistoryView.HistoryGridModeEnum.History)));
            builder.CloseComponent();
        }

        private static void BuildTabHeader(RenderTreeBuilder builder, string iconClass, string title, int count)
        {
            builder.OpenElement(0, "i");
            builder.AddAttribute(1, "class", iconClass);
            builder.CloseElement();
            builder.AddContent(2, title);

            builder.OpenElement(3, "span");
            // The badge element is always rendered. A count of zero or less only adds the hidden
            // class.
            builder.AddAttribute(4, "class", "tab-badge " + (count > 0 ? "" : "hidden"));
            builder.AddContent(5, count);
            builder.CloseElement();
        }

        /// <summary>
        /// Both history tabs use the same component, and GridMode selects which entries it lists.
        /// </summary>
        private static void BuildHistoryView(RenderTreeBuilder builder, ActivityHistoryView.HistoryGridModeEnum gridMode)
        {
            builder.OpenComponent<ActivityHistoryView>(0);
            builder.AddAttribute(1, "GridMode", gridMode);
            builder.CloseComponent();
        }

        #endregion

        protected override async Task OnInitializedAsync()
        {
            // Counts are computed before the first render so the badges are correct on first
            // display, not only after a history change.
            UpdateHistoryCount();

            _jobExecutionHistoryProvider.OnHistoryChanged += UpdateHistoryCount;
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Count the history list
        /// </summary>
        private void UpdateHistoryCount()
        {
            try
            {
                // Only entries with the Normal invocation method are counted.
                var historyJobEntries = _jobExecutionHistoryProvider.GetHistory(BusinessLayer.AppServices.Execution.Runner.Model.InvocationMethodEnum.Normal);

                // Example: entries [not held, held, held in QA test mode] give HistoryCount 1 and
                // HoldForDeliveryCount 1. Unheld QA entries still count toward History, while held
                // QA entries count in neither.
                this.HistoryCount = historyJobEntries.Count(x => !x.HoldForDelivery);
                this.HoldForDeliveryCount = historyJobEntries.Count(x => x.HoldForDelivery && !x.QATestMode);

                // The history event may arrive off the renderer's thread, so the re-render goes
                // through InvokeAsync. It is not awaited.
                InvokeAsync(StateHasChanged);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Removes the handler so the history provider stops calling into this component once it is
        /// discarded.
        /// </summary>
        public void Dispose()
        {
            _jobExecutionHistoryProvider.OnHistoryChanged -= UpdateHistoryCount;
        }
    }
}
