/*
 * Maps each journal entry status to the Font Awesome CSS classes of its icon; a status with no
 * case here gets an empty string, so no icon is shown.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.Utils {
    public static class JournalsUtils {
        public static string GetStatusIcon(this JournalEntryStatus value) {
            switch (value) {
                case JournalEntryStatus.Saved:
                    return "fa fa-check";
                case JournalEntryStatus.Approved:
                    return "fa fa-badge-check";
                case JournalEntryStatus.Unsaved:   
                    return "fa fa-floppy-disk";
                default:
                    return "";
            }
        }
    }
}
