/*
 * Wraps an authenticated user's session and picks what to show from the session's user type:
 * employees get StaffView, customers get AppBody, a session still reporting Uninitialized gets a
 * loading screen, and any other type gets a panel with session details and a logout button.
 * OnInitializedAsync fills the injected session from the current authentication state before the
 * type is final. For customers it also opens an audit session, logs the logon and starts a
 * once-a-minute heartbeat. DisposeAsync logs the logoff and ends that audit session.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.SoltaRo.WebApp.UI.Administration;
using ElneNia.SoltaRo.WebApp.UI.Monitor;
using ElneNia.SoltaRo.WebApp.UI.Staff;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ElneNia.SoltaRo.WebApp.UI.Pages
{
    public class CloudAuthorizedAppBody : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Only created for customer sessions, so it stays null for every other user type and the
        /// null-conditional dispose handles that.
        /// </summary>
        private Timer? _sessionHeartbeatTimer;

        /// <summary>
        /// Checks UserType in a fixed order and returns after the first match, so only one branch
        /// renders per pass. Each frame's sequence number is constant for its call site, which lets
        /// Blazor's diff match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (UserSession.UserType == UserTypeEnum.Employee)
            {
                __builder.OpenComponent<StaffView>(0);
                __builder.CloseComponent();
                return;
            }
            if (UserSession.UserType == UserTypeEnum.Customer)
            {
                __builder
                    .OpenComponent<AppBody>(1);                
                __builder.CloseComponent();
                return;
            }
            // Shown while the session has not settled on a type, for example while
            // OnInitializedAsync is still awaiting; that method's completion triggers a re-render
            // into the final branch.
            if (UserSession.UserType == UserTypeEnum.Uninitialized)
            {
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "Id", "logonview-div-main");
                __builder.AddAttribute(4, "class", "login-ui");
                __builder.AddMarkupContent(5, "<div class=\"area\"><ul class=\"circles\"><li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li></ul></div>\r\n        ");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "login-context");
                __builder.AddMarkupContent(8, "<div class=\"login-logo\"></div>\r\n            ");
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "authenticating-div");
                __builder.AddMarkupContent(11, "\r\n                Authenticating...\r\n                ");
                __builder.OpenComponent<Telerik.Blazor.Components.TelerikLoader>(12);
                __builder.AddComponentParameter(13, "Size", "lg");
                __builder.AddComponentParameter(14, "Visible", true);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                return;
            }
            // Fallback for any type other than Employee, Customer or Uninitialized, i.e. a user
            // whose tenant could not be resolved.
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "user-not-found-div");
            __builder.AddMarkupContent(17, "<h2>Sorry we don't recognize which customer tenant your account belongs to. Please contact support at <a href=\"mailto:support@vendor.example\">support@vendor.example</a>.</h2>\r\n        ");
            __builder.OpenElement(18, "h4");
            __builder.AddMarkupContent(19, "\r\n            SessionId: ");
            // Session id, user name, type and tenant are printed so the user can quote them when
            // reporting the problem.
            __builder.AddContent(20, UserSession.SessionId);
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n        ");
            __builder.OpenElement(22, "h4");
            __builder.AddMarkupContent(23, "\r\n            UserName: ");
            __builder.AddContent(24, UserSession.UserName);
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n        ");
            __builder.OpenElement(26, "h4");
            __builder.AddMarkupContent(27, "\r\n            Type: ");
            __builder.AddContent(28, UserSession.UserType.ToString());
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\r\n        ");
            __builder.OpenElement(30, "h4");
            __builder.AddMarkupContent(31, "\r\n            Tenant: ");
            __builder.AddContent(32, UserSession.CustomerId);
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\r\n        ");
            __builder.OpenElement(34, "h4");
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(35);
            __builder.AddComponentParameter(36, "Title", "Logout");
            __builder.AddComponentParameter(37, "Id", "mainview_button_logout");
            // The button's click is bound to Logout through an EventCallback tied to this
            // component, so Blazor re-renders the component after the handler runs.
            __builder.AddComponentParameter(38, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.Logout));
            __builder.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(40, "<i class=\"fa-regular fa-arrow-right-from-bracket\"></i>Logout");
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
#pragma warning restore 1591
        [Inject] private NavigationManager NavMgr { get; set; } = null!;
        [Inject] private ILogger<CloudAuthorizedAppBody> _logger { get; set; } = null!;
        [Inject] private IAuditCustomerUserSessionActivityService _auditCustomerUserSessionActivityService { get; set; } = null!;
        [Inject] private AuthenticationStateProvider _authenticationStateProvider { get; set; } = null!;
        [Inject] private IUserSession UserSession { get; set; } = null!;

        /// <summary>
        /// Runs once per component instance; the session's user type, and hence the branch
        /// BuildRenderTree picks, depends on the Initialize call below.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authenticationState = await _authenticationStateProvider.GetAuthenticationStateAsync();

            // If the injected session is not the multi-tenant implementation, nothing is
            // initialized or audited and no heartbeat starts; the method also returns without
            // calling the base implementation.
            if (UserSession is not MultiTenantUserSession multiTenantUserSession) return;

            // Fills the session from the signed-in principal; the UserType checks below and in the
            // render branch read the values this sets.
            await multiTenantUserSession.Initialize(authenticationState.User);

            if (UserSession.UserType == UserTypeEnum.Customer)
            {
                _logger?.LogDebug($"Registering session '{UserSession.UserName}' ({UserSession.SessionId})");
                // The audit session is created before the logon activity is recorded, so the
                // activity has a session to belong to.
                await _auditCustomerUserSessionActivityService.CreateSession(UserSession);
                await _auditCustomerUserSessionActivityService.RecordSessionActivity(AuditUserSessionAreaEnum.Login, AuditUserSessionTypeEnum.LogOn, UserSession.UserName, $"The user '{UserSession.UserName}' logged on.");

                // Periodically update db to keep it fresh
                _sessionHeartbeatTimer = new Timer(async _ =>
                {
                    // Due time 0 and period 60000 ms mean the first update runs at once and then
                    // every 60 seconds. The catch logs a failure so that a failing update does not
                    // escape the timer callback and the next tick still runs.
                    try { await _auditCustomerUserSessionActivityService.UpdateSession(); }
                    catch (Exception ex) { _logger?.LogError(ex, "Session heartbeat update failed"); }
                }, null, 0, 60000);
            }
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Completes synchronously; the returned task only satisfies the EventCallback signature.
        /// </summary>
        private Task Logout()
        {
            // forceLoad true makes the browser request the sign-out route from the server instead
            // of routing it inside the Blazor app.
            NavMgr.NavigateTo("MicrosoftIdentity/Account/SignOut", true);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Mirrors the customer-only setup in OnInitializedAsync: the logoff is recorded first,
        /// then the audit session is ended.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (UserSession.UserType == UserTypeEnum.Customer)
            {
                _logger?.LogDebug($"Unregistering session '{UserSession.UserName}' ({UserSession.SessionId})");
                await _auditCustomerUserSessionActivityService.RecordSessionActivity(AuditUserSessionAreaEnum.Login, AuditUserSessionTypeEnum.LogOff, UserSession.UserName, $"The user '{UserSession.UserName}' logged off.");
                await _auditCustomerUserSessionActivityService.EndSession();
            }
            // The timer is disposed last, after the audit calls; for non-customer sessions it is
            // null and this call is skipped.
            _sessionHeartbeatTimer?.SafeDispose();
        }
    }
}
