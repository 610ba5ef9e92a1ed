using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.Journals {
    /// <summary>
    /// The journal list's rules: which entry statuses (by display name) allow approving, posting
    /// and deleting an entry; and the choices of its group, status and user filters.
    /// </summary>
    public partial class JournalsSummaryView {
        public static readonly IReadOnlyList<string> CanApproveStatuses = Names(JournalEntryStatus.Saved);
        public static readonly IReadOnlyList<string> CanPostStatuses = Names(JournalEntryStatus.Saved, JournalEntryStatus.Approved);
        public static readonly IReadOnlyList<string> CanDeleteStatuses =
            Names(JournalEntryStatus.Saved, JournalEntryStatus.Approved);

        private static List<string> Names(params JournalEntryStatus[] statuses) =>
            statuses.Select(status => status.GetDisplayName()).ToList();

        public class GroupViewModel {
            public GroupViewModel(GroupModel group) {
                Id = group.Id;
                Name = group.Name;
            }

            public string Id { get; }
            public string Name { get; }
        }

        /// <summary>A status filter choice: the status name is both its value and its text.</summary>
        public class StatusViewModel {
            public StatusViewModel(string status) {
                Id = status;
                Name = status;
            }

            public string Id { get; }
            public string Name { get; }
        }

        /// <summary>A user filter choice: the user name is the value, the display name the text.</summary>
        public class UserViewModel {
            public UserViewModel(SoltaRoUserDto user) {
                Id = user.SoltaRoUserName;
                Name = string.IsNullOrEmpty(user.DisplayName) ? user.SoltaRoUserName : user.DisplayName;
            }

            public string Id { get; }
            public string Name { get; }
        }
    }
}
