/*
 * Blazor component code that loads job test results from the supplied execution database when it
 * initializes, and exposes their checks as a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor
{
    public partial class ActivityHistoryTestsView
    {
        /// <summary>
        /// Starts as an empty list so the list is never null before initialization.
        /// </summary>
        public List<HistoryCompareCheck> TestResultChecks { get; set; } = new List<HistoryCompareCheck>();
        [Parameter]
        public IJobExecutionDatabase JobExecutionDatabase { get; set; }
        public HistoryCompareResult TestResults { get; set; }
        protected override async Task OnInitializedAsync()
        {
            // The parent must set JobExecutionDatabase, or this call throws.
            TestResults = JobExecutionDatabase.GetJobTestResults();
            // Falls back to an empty list when the results or their checks are null.
            TestResultChecks = TestResults?.Checks ?? new List<HistoryCompareCheck>();
            await base.OnInitializedAsync();
        }
    }
}
