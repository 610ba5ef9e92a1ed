/*
 * Backs the burst settings part of the job editor by building the list of burst modes offered for
 * selection (Static, SQL source, Excel source) and making sure the bound job has a mode. A job
 * whose burst mode is None is switched to Static on first initialization, so one of the listed
 * modes is always selected. OnAddSet only forwards to the static burst sets component, so that
 * reference must be assigned before an add is requested.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting
{

    public partial class BurstingView : ComponentBase
    {
        [Parameter]
        public BusinessLayer.Database.Model.Job.JobModelRw Job { get; set; }

        [Inject] private IJobDatabaseServiceRw JobDatabaseServiceRw { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }

        public StaticBurstSets StaticBurstSetsRef { get; set; }
        public SqlBurstSets SqlBurstSetsRef { get; set; }
        public ExcelFileBurstSets ExcelFileBurstSetsRef { get; set; }

        public List<BurstModeOption> BurstModeOptions { get; set; }

        protected override void OnInitialized()
        {
            //List options
            BurstModeOptions = new()
            {
                new BurstModeOption(BurstModeOptionEnum.Static, "Static"),
                new BurstModeOption(BurstModeOptionEnum.Sql, "SQL Source"),
                new BurstModeOption(BurstModeOptionEnum.ExcelFile, "Excel Source")
            };

            // Job must be non-null here; the change is written into the shared job model itself,
            // not into a view copy, so saving the job afterwards stores Static.
            if (Job.BurstMode == BurstModeOptionEnum.None)
            {
                Job.BurstMode = BurstModeOptionEnum.Static;
            }

            base.OnInitialized();
        }

        private void OnAddSet()
        {
            StaticBurstSetsRef.OnAddSet();
        }

        /// <summary>
        /// Pairs a burst mode enum value with the label shown for it, so the option list can bind
        /// its value and text separately.
        /// </summary>
        public class BurstModeOption
        {
            public BurstModeOptionEnum Value { get; set; }
            public string Text { get; set; }

            public BurstModeOption(BurstModeOptionEnum value, string text)
            {
                Value = value;
                Text = text;
            }
        }
    }
}
