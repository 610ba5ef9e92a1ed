/*
 * Main layout for the load-balancer mode of the app: a shared error notification, a header with a
 * help link, a side drawer switching between an activity view and an administration view, and a
 * footer with the file version. The current view is held in a string that Navigate changes and
 * BuildRenderTree reads; leaving a dirty administration view asks for confirmation first. The
 * component subscribes to the side-bar service's show and close events on initialization and
 * unsubscribes in Dispose. After each render it hands its notification reference to the shared
 * notification service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.Administration;
using ElneNia.SoltaRo.WebApp.UI.Monitor;
using System.Diagnostics;
using System.Reflection;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Pages
{
    public class JobRigAppBody: ComponentBase, IDisposable
    {
        #region dependencies

        [Inject] private NavigationManager NavMgr { get; set; } = null!;
        [Inject] IJSRuntime _jsRuntime { get; set; } = null!;
        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
        [Inject] private ISideBarService _sideBarService { get; set; } = null!;
        #endregion
        #region properties

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it is null until the first render
        /// completes.
        /// </summary>
        private TelerikNotification? _notificationReference;

        private bool _sideBarOpen = false;
        /// <summary>
        /// Stays null until the side-bar service first raises OnShowSideBar; until then
        /// SideBarContainer receives null options with Open false.
        /// </summary>
        private SideBarOptions _sideBarOptions = null!;
        /// <summary>
        /// Holds either "monitor" or "settings"; set to "monitor" in OnInitializedAsync and changed
        /// only by Navigate.
        /// </summary>
        private string _currentNavigation = null!;
        public string VersionNumber { get; set; } = " Version: " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        /// <summary>
        /// When true, the activity navigation icon gets the fa-spin class during the next render.
        /// </summary>
        public bool JobsAreRunning { get; set; } = false;
        /// <summary>
        /// Captured only while the settings view is rendered; Navigate reads its IsDirty flag.
        /// </summary>
        public LoadBalancerAdministrationView AdminViewRef { get; set; } = null!;
        #endregion
        #region overrides

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder
                .OpenComponent<TelerikNotification>(0);
            __builder.AddComponentParameter(1, "Class", "error-notification");
            __builder.AddComponentParameter(2, "AnimationDuration", 0);
            __builder.AddComponentParameter(3, "AnimationType", Telerik.Blazor.AnimationType.PushDown);
            __builder.AddComponentParameter(4, "HorizontalPosition", Telerik.Blazor.Components.NotificationHorizontalPosition.Right);
            __builder.AddComponentParameter(5, "VerticalPosition", Telerik.Blazor.Components.NotificationVerticalPosition.Top
            );
            // Each notification is drawn as a paragraph holding the notification text inside a
            // clickable alert div.
            __builder.AddAttribute(6, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.NotificationModel>)((context) => (__builder2) =>
            {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "error-notification-alert");
                // This is a plain string attribute, so the browser runs it as inline script rather
                // than through Blazor. It calls a global $ function to find the nearest
                // notification container and hide the element two levels above it.
                __builder2.AddAttribute(9, "onclick", "$(this).closest('.k-notification-container').parent().parent().hide()");
                __builder2.OpenElement(10, "p");
                __builder2.AddAttribute(11, "class", "error-notification-alert-message");
                __builder2.AddContent(12, context.Text);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            // Re-captured on every render, and OnAfterRenderAsync passes it on to the notification
            // service.
            __builder.AddComponentReferenceCapture(13, __value => _notificationReference = (TelerikNotification)__value);
            __builder.CloseComponent();
            __builder.AddMarkupContent(14, "\r\n");

            __builder.AddMarkupContent(15, "<div class=\"header-resolution-warning\">\r\n    The current screen size is too small for SoltaRo to operate properly.\r\n</div>\r\n");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "header");

            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "header-container");

            __builder.AddMarkupContent(20, "<div Id=\"mainview_div_logo\" class=\"logo\" align=\"center\"></div>\r\n        ");

            __builder.AddMarkupContent(21, "<span Id=\"mainview_div_apptitle\" class=\"app-bar-title\">Enterprise Report Distribution</span>\r\n        <span class=\"app-bar-title-spacer\"></span>\r\n        ");

            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "app-bar-buttons");

            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "content-drawer");

            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "k-drawer-items");
            __builder.AddAttribute(28, "role", "menubar");
            __builder.AddAttribute(29, "aria-orientation", "vertical");

            __builder.OpenElement(30, "ul");

            __builder.OpenElement(31, "li");
            __builder.AddAttribute(32, "Id", "mainview_button_launchhelp");
            __builder.AddAttribute(33, "class", "k-drawer-item ");
            // The help link opens in a new browser tab through the JS runtime instead of
            // navigating the app away.
            __builder.AddAttribute(34, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () =>
            {
                await _jsRuntime.LaunchNewTab("https://docs.vendor.example/help");
            }));
            __builder.AddAttribute(35, "title", "Help");
            __builder.AddMarkupContent(36, "<i class=\"fa far fa-question\"></i>");
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(37, "\r\n");

            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "content");

            __builder
                .OpenComponent<MudBlazor.MudLayout>(40);
            __builder.AddComponentParameter(41, "Class", "content");
            // Everything below is rendered inside MudLayout's child content, so it re-renders
            // along with this component.
            __builder.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2
                    .OpenComponent<SideBarContainer>(43);
                // Open and Options come from the side-bar service event handlers further down,
                // which re-render after changing them.
                __builder2.AddComponentParameter(44, "Open", _sideBarOpen);
                __builder2.AddComponentParameter(45, "Options", _sideBarOptions);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(46, "\r\n\r\n        ");

                __builder2.OpenElement(47, "div");
                __builder2.AddAttribute(48, "class", "content-drawer");

                __builder2.OpenElement(49, "div");
                __builder2.AddAttribute(50, "class", "k-drawer-items");
                __builder2.AddAttribute(51, "role", "menubar");
                __builder2.AddAttribute(52, "aria-orientation", "vertical");
                // Evaluated on every render; for example JobsAreRunning true gives "fa-spin" and
                // makes the compass icon spin.
                string classCalcForNav = JobsAreRunning ? "fa-spin": "";

                __builder2.OpenElement(53, "ul");

                __builder2.OpenElement(54, "li");
                __builder2.AddAttribute(55, "Id", "mainview_button_nav_history");
                // The k-selected class marks whichever item matches _currentNavigation; both items
                // run the same check against their own key.
                __builder2.AddAttribute(56, "class", $"k-drawer-item { (_currentNavigation == "monitor" ? "k-selected": "") } ");
                __builder2.AddAttribute(57, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Navigate("monitor")));
                __builder2.AddAttribute(58, "title", "Activity");

                __builder2.OpenElement(59, "span");
                __builder2.AddAttribute(60, "class", $"k-icon fa far fa-compass { classCalcForNav }");
                __builder2.CloseElement();

                __builder2.CloseElement();

                __builder2.AddMarkupContent(61, "\r\n                    ");

                __builder2.OpenElement(62, "li");
                __builder2.AddAttribute(63, "Id", "mainview_button_nav_history");
                __builder2.AddAttribute(64, "class", $"k-drawer-item { (_currentNavigation == "settings" ? "k-selected" : "") } ");
                // The click goes through Navigate, so leaving or re-selecting a dirty settings
                // view may be stopped by the confirmation.
                __builder2.AddAttribute(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Navigate("settings")));
                __builder2.AddAttribute(66, "title", "Administration");
                __builder2.AddMarkupContent(67, "<span class=\"k-icon fa far fa-cogs\"></span>");
                __builder2.CloseElement();

                __builder2.CloseElement();

                __builder2.CloseElement();

                __builder2.AddMarkupContent(68, "\r\n\r\n            ");

                __builder2.OpenElement(69, "div");
                __builder2.AddAttribute(70, "class", "content-drawer-body");

                __builder2.OpenElement(71, "div");
                __builder2.AddAttribute(72, "class", "content-drawer-body-item");
                // The activity view is always in the tree and is only hidden with display none, so
                // its component and state survive switching to settings and back.
                __builder2.AddAttribute(73, "style", $"display: { (_currentNavigation == "monitor" ? "" : "none") }");

                __builder2
                    .OpenComponent<JobRigActivityRunningView>(74);
                __builder2.CloseComponent();
                __builder2.CloseElement();

                // The administration view exists only while settings is selected; switching away
                // removes it and loses any unsaved edits, which is why Navigate asks first.
                if(_currentNavigation == "settings")
                {
                    __builder2.OpenElement(75, "div");
                    __builder2.AddAttribute(76, "class", "content-drawer-body-item");
                    __builder2.OpenComponent<LoadBalancerAdministrationView>(77);
                    // Re-assigned each time the settings view is created, so AdminViewRef points
                    // to the instance currently shown.
                    __builder2.AddComponentReferenceCapture(78, __value => AdminViewRef = (LoadBalancerAdministrationView)__value);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }

                __builder2.CloseElement();

                __builder2.CloseElement();
            }));
            __builder
                .CloseComponent();
            __builder
                .CloseElement();

            __builder.AddMarkupContent(79, "\r\n");

            __builder.OpenElement(80, "div");
            __builder.AddAttribute(81, "class", "footer");

            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "Id", "mainview_div_footer_version");
            __builder.AddAttribute(84, "class", "footer-versioninfo");
            __builder.AddContent(85, VersionNumber);
            __builder.CloseElement();
            __builder.AddMarkupContent(86, "\r\n    <div class=\"footer-separator\"></div>\r\n\r\n    ");
            __builder.AddMarkupContent(87, "<div Id=\"mainview_div_footer_userinfo\" class=\"footer-userinfo\">\r\n        Load Balancer Mode\r\n    </div>\r\n    <div class=\"footer-filler\"></div>");
            __builder.CloseElement();
        }
        /// <summary>
        /// Picks the activity view as the starting page before the first render. It hooks the
        /// side-bar events that Dispose later removes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _currentNavigation = "monitor";

            // The service holds these delegates, so they must be removed in Dispose or the service
            // keeps this component alive and calls it after disposal.
            _sideBarService.OnShowSideBar += OnShowSideBar;
            _sideBarService.OnCloseSideBar += OnCloseSideBar;

            await base.OnInitializedAsync();
        }
        /// <summary>
        /// Runs after every render, not just the first, so the service always holds the
        /// notification instance from the latest render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            _notificationService.Notification = _notificationReference!;

            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Raised by the side-bar service, possibly outside the renderer's context; InvokeAsync
        /// moves the state change and re-render onto the renderer's synchronization context.
        /// </summary>
        private async void OnCloseSideBar()
        {
            await InvokeAsync(() =>
            {
                _sideBarOpen = false;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Stores the options before setting Open so the same re-render passes both new values to
        /// SideBarContainer.
        /// </summary>
        private async void OnShowSideBar(SideBarOptions options)
        {
            await InvokeAsync(() =>
            {
                _sideBarOptions = options;
                _sideBarOpen = true;
                StateHasChanged();
            });
        }

        /// <summary>
        /// Changes the current view, but first asks for confirmation when the settings view is
        /// shown and reports unsaved changes.
        /// </summary>
        private async Task Navigate(string navItem)
        {
            // The check applies only while settings is current and AdminViewRef is set. For
            // example, on settings with IsDirty true, clicking Activity shows the confirm, and
            // answering no leaves _currentNavigation at "settings".
            if(_currentNavigation == "settings" && AdminViewRef is not null && AdminViewRef.IsDirty)
            {
                var isNavigatingAway = await _notificationService.ShowConfirm("Save Changes", "Changes will be discarded, do you wish to leave this page?");
                if (!isNavigatingAway) return;
            }

            // Assigning the field is enough because the EventCallback that called this method
            // re-renders the component when it completes.
            _currentNavigation = navItem;
        }




        /// <summary>
        /// Detaches the same two handlers that OnInitializedAsync attached, so the side-bar service
        /// stops calling into this component.
        /// </summary>
        public void Dispose()
        {
            _sideBarService.OnShowSideBar -= OnShowSideBar;
            _sideBarService.OnCloseSideBar -= OnCloseSideBar;
        }
        #endregion
    }
}
