/*
 * Lets the user edit a scheduled item's filter days as one block of text with one entry per line.
 * On initialization the item's FilterDays list is joined with Environment.NewLine into that text
 * and checked with ValidateFilterDays. Each text change splits the text back into FilterDays on
 * the shared ScheduledItem and checks it again, so FilterDaysStringValid follows the latest edit.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.Utils.Static.LinqExtensions;
using System.Globalization;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs
{
    public partial class EditScheduleFilterDaysDialogView : ComponentBase, ISideBarHelp
    {
        #region Dependency Injection

        [Inject] private IUserNotifyService NotificationService { get; set; }

        #endregion

        #region Sidebar Help

        public string DocumentationTitle
        {
            get
            {
                return "Filter days allow for whitelisting/blacklisting specific days for scheduled jobs.";
            }
        }

        public string DocumentationUrl
        {
            get
            {
                return "";
            }
        }

        public string Documentation
        {
            get
            {
                return "Enter one date (mm/dd/yyyy) or date range (mm/dd/yyy-mm/dd/yyyy) per row. Example dates include: 01/01/2024, 01/02/2024-01/03/2024";
            }
        }

        #endregion

        #region Parameters

        [Parameter] public ScheduledItem ScheduledItem { get; set; }

        #endregion

        #region Properties

        private string FilterDaysString { get; set; }
        private bool FilterDaysStringValid { get; set; }
        private string ShortDateFormat => CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the component is initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            try
            {
                FilterDaysString = ScheduledItem.FilterDays.ToDelimitedList(Environment.NewLine);
                FilterDaysStringValid = ScheduledItem.ValidateFilterDays();
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and the component still
                // renders with whatever state was set before the throw.
                NotificationService.ShowError(new Exception("Error loading dates", ex));
            }
        }
        /// <summary>
        /// Occurs when the value of the filter days string is changed.
        /// </summary>
        /// <param name="value"></param>
        private void OnFilterDaysStringChanged(string value)
        {
            // For example, "01/01/2024\n01/02/2024-01/03/2024" becomes two entries, and an empty
            // value becomes one empty entry. FilterDays is written even when the entries fail
            // validation.
            ScheduledItem.FilterDays = value.Split("\n").ToList();
            FilterDaysString = value;
            FilterDaysStringValid = ScheduledItem.ValidateFilterDays();
        }

        #endregion
    }
}
