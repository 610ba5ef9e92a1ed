using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Journals {
    /// <summary>
    /// The journal list's rules: which entry statuses (by display name) allow approving, posting
    /// and deleting an entry.
    /// </summary>
    public partial class JournalsSummaryView {
        public static readonly IReadOnlyList<string> CanApproveStatuses = Names(JournalEntryStatus.Saved);
        public static readonly IReadOnlyList<string> CanPostStatuses = Names(JournalEntryStatus.Approved);
        public static readonly IReadOnlyList<string> CanDeleteStatuses =
            Names(JournalEntryStatus.Saved, JournalEntryStatus.Approved, JournalEntryStatus.Unposted);

        private static List<string> Names(params JournalEntryStatus[] statuses) =>
            statuses.Select(status => status.GetDisplayName()).ToList();
    }
}
