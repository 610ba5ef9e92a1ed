/*
 * Shows and edits the journal entry roles of each user held in the open CubeModel's
 * UserRolesMetadata. On initialization every non-empty user name from the data service gets an
 * entry in that metadata. Each render then rebuilds a sorted list of view models from it, one row
 * per user, with a dropdown holding one checkbox per name in AllAppRoles. A checkbox change edits
 * the row's AssignedRoles list and then rewrites all eight boolean flags of that user's
 * UserAppRoles from the list, so the metadata, not the view model, is what survives the next
 * render. Role names and flag properties are mapped by hand in both directions and must stay in
 * step with AllAppRoles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars
{
    public class UserRolesSettingsSidebar : ComponentBase
    {
        /// <summary>
        /// A list of strings that represents all of the available roles in the application.
        /// </summary>
        public static readonly List<string> AllAppRoles = new()
        {
            "Save",
            "Approve",
            "Approve Own",
            "Post",
            "Post Own",
            "Delete",
            "Unpost",
            "Unpost Own",
        };
        /// <summary>
        /// Builds the UI in code: a PropertyList holding one Category, whose content is a
        /// TelerikTreeList bound to UserRoles. The integer passed to each builder call is a
        /// sequence number that the renderer uses to diff frames, so each call site keeps a literal
        /// constant that rises in source order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<PropertyListControls.PropertyList>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
            {
                listBuilder.OpenComponent<PropertyListControls.Category>(2);
                listBuilder.AddComponentParameter(3, "Title", "Journal Entry Roles");
                listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
                {
                    categoryBuilder.OpenComponent<TelerikTreeList<UserAppRoleAssignmentViewModel>>(5);
                    categoryBuilder.AddComponentParameter(6, "Resizable", true);
                    categoryBuilder.AddComponentParameter(7, "IdField", "Id");
                    categoryBuilder.AddComponentParameter(8, "Sortable", false);
                    // UserRoles is read again on each render, so the grid always receives view
                    // models newly built from UserRolesMetadata; a change kept only in an earlier
                    // view model would not appear.
                    categoryBuilder.AddComponentParameter(9, "Data", UserRoles);
                    categoryBuilder.AddAttribute(10, "TreeListToolBar", (RenderFragment)(toolBarBuilder => { }));
                    categoryBuilder.AddAttribute(11, "TreeListColumns", (RenderFragment)(columnsBuilder =>
                    {
                        columnsBuilder.OpenComponent<TreeListColumn>(12);
                        columnsBuilder.AddComponentParameter(13, "Editable", false);
                        columnsBuilder.AddComponentParameter(14, "Title", "User Name");
                        columnsBuilder.AddComponentParameter(15, "FieldType", typeof(string));
                        columnsBuilder.AddComponentParameter(16, "Width", "150px");
                        columnsBuilder.AddComponentParameter(17, "TextAlign", ColumnTextAlign.Left);
                        columnsBuilder.AddComponentParameter(18, "Resizable", true);
                        // The cell context arrives as object; if the cast fails, assignment is
                        // null and the null-conditional reads render an empty cell instead of
                        // throwing.
                        columnsBuilder.AddAttribute(19, "Template", (RenderFragment<object>)(context => cellBuilder =>
                        {
                            var assignment = context as UserAppRoleAssignmentViewModel;
                            cellBuilder.OpenElement(20, "div");
                            cellBuilder.AddAttribute(21, "class", "option");
                            cellBuilder.AddAttribute(22, "title", assignment?.UserName);
                            cellBuilder.AddContent(23, assignment?.UserName);
                            cellBuilder.CloseElement();
                        }));
                        columnsBuilder.CloseComponent();

                        columnsBuilder.OpenComponent<TreeListColumn>(25);
                        columnsBuilder.AddComponentParameter(26, "Editable", false);
                        columnsBuilder.AddComponentParameter(27, "Title", "Assigned Roles");
                        columnsBuilder.AddComponentParameter(28, "FieldType", typeof(string));
                        columnsBuilder.AddComponentParameter(29, "Width", "150px");
                        columnsBuilder.AddComponentParameter(30, "TextAlign", ColumnTextAlign.Left);
                        columnsBuilder.AddComponentParameter(31, "Resizable", true);
                        columnsBuilder.AddAttribute(32, "Template", (RenderFragment<object>)(context => cellBuilder =>
                        {
                            // Every closure below captures this one variable, so the button title,
                            // its text and each checkbox of the row all refer to the same view
                            // model instance.
                            var assignments = context as UserAppRoleAssignmentViewModel;
                            cellBuilder.OpenComponent<TelerikDropDownButton>(33);
                            cellBuilder.AddComponentParameter(34, "Class", "authentication-members-button");
                            cellBuilder.AddComponentParameter(35, "Title", GetRolesListDisplay(assignments));
                            cellBuilder.AddAttribute(36, "DropDownButtonSettings", (RenderFragment)(settingsBuilder =>
                            {
                                settingsBuilder.OpenComponent<DropDownButtonPopupSettings>(37);
                                settingsBuilder.AddComponentParameter(38, "Class", "authentication-members-dropdown");
                                settingsBuilder.CloseComponent();
                            }));
                            cellBuilder.AddAttribute(39, "DropDownButtonContent", (RenderFragment)(contentBuilder =>
                            {
                                contentBuilder.AddContent(40, GetRolesListDisplay(assignments));
                            }));
                            cellBuilder.AddAttribute(41, "DropDownButtonItems", (RenderFragment)(itemsBuilder =>
                            {
                                // One checkbox item per role, in the order of AllAppRoles; the
                                // sequence numbers 42 to 48 repeat on each pass, which is how the
                                // renderer expects loop content to be numbered.
                                foreach (var appRole in AllAppRoles)
                                {
                                    itemsBuilder.OpenComponent<DropDownButtonItem>(42);
                                    itemsBuilder.AddAttribute(43, "ChildContent", (RenderFragment)(itemBuilder =>
                                    {
                                        itemBuilder.OpenComponent<CheckboxWithLabel>(44);
                                        // appRole is a new variable on each pass of the foreach,
                                        // so each checkbox's callback captures its own role name.
                                        // The incoming value is cast to bool before the update,
                                        // and creating the callback with this as receiver makes
                                        // the component re-render after it runs, refreshing the
                                        // button text.
                                        itemBuilder.AddComponentParameter(45, "OnChange", EventCallback.Factory.Create<object>(this, (object value) => UpdateRoleAssignmentsAndMetadata(assignments, appRole, (bool)value)));
                                        // The box shows as checked only when the exact role string
                                        // is in the row's list; a null row gives false.
                                        itemBuilder.AddComponentParameter(46, "Value", assignments?.AssignedRoles.Contains(appRole) ?? false);
                                        itemBuilder.AddAttribute(47, "ChildContent", (RenderFragment)(labelBuilder =>
                                        {
                                            labelBuilder.AddContent(48, appRole);
                                        }));
                                        itemBuilder.CloseComponent();
                                    }));
                                    itemsBuilder.CloseComponent();
                                }
                            }));
                            cellBuilder.CloseComponent();
                        }));
                        columnsBuilder.CloseComponent();
                    }));
                    categoryBuilder.CloseComponent();
                }));
                listBuilder.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// The currently open <see cref="CubeModel"/>
        /// </summary>
        [Parameter]
        public CubeModel CubeModel { get; set; }

        public UserRolesMetadata UserRolesMetadata
        {
            get
            {
                // Fetched from CubeModel anew on each access, so CubeModel must be set before
                // first use; Blazor assigns parameters before OnInitializedAsync, where this is
                // first read.
                return CubeModel.GetMetadata<UserRolesMetadata>();
            }
        }

        /// <summary>
        /// The list of <see cref="UserAppRoleAssignmentViewModel"/> representing each user's app roles.
        /// </summary>
        public List<UserAppRoleAssignmentViewModel> UserRoles
        {
            // Each get builds a fresh list of new objects, so two reads never return the same
            // instances.
            get => GetRolesFromMetadata(UserRolesMetadata);
        }

        /// <summary>
        /// The notification service used to send alerts to the user.
        /// </summary>
        [Inject]
        private IUserNotifyService _notificationService { get; set; }
        [Inject]
        private ISoltaRoDataService _soltaRoDataService { get; set; }
        protected override async Task OnInitializedAsync()
        {
            // Every user is listed (the roles are edited only for users in the metadata).
            foreach (var userName in _soltaRoDataService.GetAllSoltaRoUserNames().Where(x => !string.IsNullOrEmpty(x)))
                UserRolesMetadata.AppRoles.TryAdd(userName, new UserAppRoles());
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Sets every role in AllAppRoles on or off for one user by calling
        /// UpdateRoleAssignmentsAndMetadata once per role, so the user's flags are rewritten eight
        /// times, the last time from the complete list.
        /// </summary>
        private void OnAllRolesCheckboxChanged(bool enabled, UserAppRoleAssignmentViewModel assignments)
        {
            foreach (var rolename in AllAppRoles)
            {
                UpdateRoleAssignmentsAndMetadata(assignments, rolename, enabled);
            }
        }

        /// <summary>
        /// Gets the user's roles from the metadata and coverts them to a <see cref="UserAppRoleAssignmentViewModel"/>
        /// </summary>
        /// <param name="userRolesMetadata"></param>
        /// <returns></returns>
        private List<UserAppRoleAssignmentViewModel> GetRolesFromMetadata(UserRolesMetadata userRolesMetadata)
        {
            var result = new List<UserAppRoleAssignmentViewModel>();
            // Keys are sorted with the default string comparer, so rows appear in alphabetical
            // order rather than in dictionary order.
            var orderedList = userRolesMetadata.AppRoles.Keys.OrderBy(x => x).ToList();
            foreach (var username in orderedList)
            {
                // The key comes from the same dictionary just enumerated, so this lookup finds an
                // entry.
                var roles = userRolesMetadata.AppRoles[username];
                // Each row gets its own new AssignedRoles list, so editing it never touches the
                // metadata directly; only UpdateAppRolesFromList writes back.
                var viewModel = new UserAppRoleAssignmentViewModel()
                {
                    UserName = username,
                    AssignedRoles = GetRolesNamesFromAppUserRoles(roles)
                };
                result.Add(viewModel);
            }
            return result;
        }

        /// <summary>
        /// Updates the <see cref="UserRolesMetadata"/> entry for the given user, based on the given role and enabled value.
        /// </summary>
        /// <param name="userAssignments"></param>
        /// <param name="role"></param>
        /// <param name="value"></param>
        private void UpdateRoleAssignmentsAndMetadata(UserAppRoleAssignmentViewModel userAssignments, string role, bool value)
        {
            // The two branches keep AssignedRoles free of duplicates: checking a role already
            // present or unchecking one that is absent leaves the list as it was. For example, a
            // list of Save and Post with Post unchecked becomes just Save.
            try
            {
                //Check if it's already checked.
                if (userAssignments.AssignedRoles.Contains(role) && value == false)
                {
                    //If it is already checked, and they are unchecking it:
                    userAssignments.AssignedRoles.Remove(role);
                }
                else if (!userAssignments.AssignedRoles.Contains(role) && value == true)
                {
                    //If it is not already checked, and they are checking it:
                    userAssignments.AssignedRoles.Add(role);
                }
                //If the metadata has a username entry, update it.
                if (UserRolesMetadata.AppRoles.TryGetValue(userAssignments.UserName, out UserAppRoles? userAppRoles))
                {
                    // Rows are built from the metadata keys, so for them this lookup finds the
                    // entry. The whole list is written back, so all eight flags are recomputed,
                    // not only the one for role: with Save alone in the list, JECanSave becomes
                    // true and the other seven false.
                    UpdateAppRolesFromList(userAppRoles, userAssignments.AssignedRoles);
                }
            }
            catch (Exception ex)
            {
                // A failure during the update is reported through the notification service rather
                // than thrown out of the event callback.
                this._notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Updates the <see cref="UserAppRoles"/> POCO for a single user based on which app roles have been selected.
        /// </summary>
        /// <param name="rolesMetadata"></param>
        /// <param name="assignedRoles"></param>
        public void UpdateAppRolesFromList(UserAppRoles rolesMetadata, List<string> assignedRoles)
        {
            // Each flag comes from an exact, case-sensitive match against the list, so every flag
            // is overwritten: a role missing from the list turns its flag off, and strings other
            // than these eight have no effect. For example, a list of Post and Delete sets
            // JECanPost and JECanDelete to true and the other six to false. The strings must match
            // those in AllAppRoles.
            rolesMetadata.JECanSave = assignedRoles.Contains("Save");
            rolesMetadata.JECanApprove = assignedRoles.Contains("Approve");
            rolesMetadata.JECanApproveOwn = assignedRoles.Contains("Approve Own");
            rolesMetadata.JECanPost = assignedRoles.Contains("Post");
            rolesMetadata.JECanPostOwn = assignedRoles.Contains("Post Own");
            rolesMetadata.JECanDelete = assignedRoles.Contains("Delete");
            rolesMetadata.JECanUnpost = assignedRoles.Contains("Unpost");
            rolesMetadata.JECanUnpostOwn = assignedRoles.Contains("Unpost Own");
        }

        /// <summary>
        /// Gets the string representation of which roles are enabled based on a given <see cref="UserAppRoles"/>.
        /// </summary>
        /// <param name="roles"></param>
        /// <returns></returns>
        public List<string> GetRolesNamesFromAppUserRoles(UserAppRoles roles)
        {
            // The reverse of UpdateAppRolesFromList: names are added in the same order as
            // AllAppRoles, so a user with only JECanSave and JECanUnpostOwn set yields Save then
            // Unpost Own, and a user with no flags set yields an empty list.
            List<string> names = [];
            if (roles.JECanSave)
            {
                names.Add("Save");
            }
            if (roles.JECanApprove)
            {
                names.Add("Approve");
            }
            if (roles.JECanApproveOwn)
            {
                names.Add("Approve Own");
            }
            if (roles.JECanPost)
            {
                names.Add("Post");
            }
            if (roles.JECanPostOwn)
            {
                names.Add("Post Own");
            }
            if (roles.JECanDelete)
            {
                names.Add("Delete");
            }
            if (roles.JECanUnpost)
            {
                names.Add("Unpost");
            }
            if (roles.JECanUnpostOwn)
            {
                names.Add("Unpost Own");
            }
            return names;
        }

        private string GetRolesListDisplay(UserAppRoleAssignmentViewModel assignment) // A method which sets the button's display text based on a user's checks.
        {
            // A null assignment, as from a failed cast of the cell context, throws inside the try
            // and yields an empty string, so the button shows no text.
            try
            {
                // An empty list gives the placeholder; otherwise the count is shown, so three
                // roles read "3 roles selected.".
                if (!assignment.AssignedRoles.Any())
                {
                    return "Select Roles...";
                }

                return $"{assignment.AssignedRoles.Count} roles selected.";
            }
            catch (Exception)
            {
                { return String.Empty; }
            }
        }

        /// <summary>
        /// A class that contains all information needed to display a user's app roles.
        /// </summary>
        public class UserAppRoleAssignmentViewModel
        {
            /// <summary>
            /// This user's username.
            /// </summary>
            public string UserName { get; set; }

            /// <summary>
            /// True if this user has all available app roles.
            /// </summary>
            public bool IsAllSelected
            {
                get
                {
                    // Counts alone are compared; this equals holding every role because the toggle
                    // path never adds a duplicate and every name comes from AllAppRoles. With all
                    // eight present it is true.
                    return AssignedRoles.Count == UserRolesSettingsSidebar.AllAppRoles.Count;
                }
                // Assigned values are discarded; the result is always derived from AssignedRoles.
                set
                {
                }
            }

            /// <summary>
            /// True if this user has some available app roles.
            /// </summary>
            public bool IsSomeSelected
            {
                get
                {
                    // With eight entries in AllAppRoles this is true for one to seven roles, and
                    // false for none and for all.
                    return !IsAllSelected && AssignedRoles.Count > 0;
                }
                // Like IsAllSelected, writes here are ignored.
                set
                {
                }
            }

            /// <summary>
            /// List of all strings representing a user's app roles.
            /// </summary>
            public List<string> AssignedRoles { get; set; } = new List<string>();
        }
    }
}
