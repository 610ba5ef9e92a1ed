/*
 * Holds the active user's journal rights on the selected cube, copied one by one from a
 * UserAppRoles. JournalsSummaryView reads them to decide which actions it allows.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;

namespace ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel {
    /// <summary>
    /// The journal rights of the active user on the selected cube; all false until roles are read.
    /// </summary>
    public class ActiveUserRolesViewModel {
        public bool CanSave { get; private set; }
        public bool CanApprove { get; private set; }
        public bool CanApproveOwn { get; private set; }
        public bool CanPost { get; private set; }
        public bool CanPostOwn { get; private set; }
        public bool CanUnpost { get; private set; }
        public bool CanUnpostOwn { get; private set; }
        public bool CanDelete { get; private set; }

        public void FromUserAppRoles(UserAppRoles roles) {
            CanSave = roles.JECanSave;
            CanApprove = roles.JECanApprove;
            CanApproveOwn = roles.JECanApproveOwn;
            CanPost = roles.JECanPost;
            CanPostOwn = roles.JECanPostOwn;
            CanUnpost = roles.JECanUnpost;
            CanUnpostOwn = roles.JECanUnpostOwn;
            CanDelete = roles.JECanDelete;
        }

        /// <summary>
        /// The values come from a newly constructed UserAppRoles, so its defaults decide what the
        /// user may do after a cube change.
        /// </summary>
        public void Reset() => FromUserAppRoles(new UserAppRoles());
    }
}
