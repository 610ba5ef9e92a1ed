/*
 * Renders a standalone authentication settings page with a notification host, a header with a
 * close button, a MudLayout holding a sidebar and an AuthenticationView, and a footer showing the
 * file version. Whether the sidebar is open, and which options it shows, is driven by
 * ISideBarService events. The component subscribes to those events in OnInitializedAsync and
 * removes them in Dispose. After every render, the captured notification component is handed to
 * the notify service. The first render also passes a .NET reference of this component to a
 * JavaScript function. Clicking close raises OnCloseAuthenticationSettings so the parent decides
 * what happens next.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem
{
	/// <summary>
	/// IDisposable is implemented so the handlers attached to the sidebar service in
	/// OnInitializedAsync are detached when the component is torn down.
	/// </summary>
	public class LocalhostAuthenticationSettingsView : ComponentBase, IDisposable
	{
		#region Private Properties

		[Inject]
		private IJSRuntime _jsRuntime { get; set; }

		[Inject]
		private IUserNotifyService _notificationService { get; set; }

		[Inject]
		private ISideBarService _sideBarService { get; set; }

		#endregion

		#region Private Fields

		/// <summary>
		/// Filled by the reference capture in BuildPage, so it is null until the first render has
		/// completed.
		/// </summary>
		private Telerik.Blazor.Components.TelerikNotification _notificationReference;

		/// <summary>
		/// Changed only inside the sidebar service handlers, and read by BuildSideBar on each
		/// render.
		/// </summary>
		private bool _sideBarOpen = false;

		/// <summary>
		/// Stays null until the service first raises OnShowSideBar.
		/// </summary>
		private SideBarOptions _sideBarOptions;

		#endregion

		#region Public Properties
		
		public string VersionNumber { get; set; } = $" Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}";

		#endregion
				
		#region Public Methods
		
		[Parameter]
		public EventCallback OnCloseAuthenticationSettings { get; set; }
		
		/// <summary>
		/// When no parent has bound the callback, InvokeAsync completes without doing anything.
		/// </summary>
		public void CloseAuthenticationSettings()
		{
			OnCloseAuthenticationSettings.InvokeAsync();
		}

		#endregion

		#region Rendering

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The whole page is passed as child content of the Error component rather than being
			// emitted directly.
			builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildPage);
			builder.CloseComponent();
		}

		private void BuildPage(RenderTreeBuilder builder)
		{
			// Error notification
			builder.OpenComponent<TelerikNotification>(2);
			builder.AddAttribute(3, "Class", "error-notification");
			builder.AddAttribute(4, "AnimationDuration", 0);
			builder.AddAttribute(5, "AnimationType", AnimationType.PushDown);
			builder.AddAttribute(6, "HorizontalPosition", NotificationHorizontalPosition.Right);
			builder.AddAttribute(7, "VerticalPosition", NotificationVerticalPosition.Top);
			// The template's own elements use sequence numbers 9 to 14, which is why the capture
			// below continues at 15.
			builder.AddAttribute(8, "Template", (RenderFragment<NotificationModel>)BuildNotificationTemplate);
			// The captured instance is forwarded to the notify service in OnAfterRenderAsync.
			builder.AddComponentReferenceCapture(15, value => _notificationReference = (TelerikNotification)value);
			builder.CloseComponent();

			builder.AddMarkupContent(16, "\r\n\t");
			builder.AddMarkupContent(17, "<div class=\"header-resolution-warning\">\r\n\t\tThe current screen size is too small for SoltaRo to operate properly.\r\n\t</div>\r\n\r\n\t");

			// Header
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "header");
			builder.OpenElement(20, "div");
			builder.AddAttribute(21, "class", "header-container");
			builder.AddMarkupContent(22, "<div Id=\"mainview_div_logo\" class=\"logo\" align=\"center\"></div>\r\n\t\t\t");
			builder.AddMarkupContent(23, "<span Id=\"mainview_div_apptitle\" class=\"app-bar-title\">Authentication Settings</span>\r\n\t\t\t<span class=\"app-bar-title-spacer\"></span>\r\n\t\t\t");
			builder.OpenElement(24, "div");
			builder.AddAttribute(25, "class", "app-bar-buttons");
			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "class", "content-drawer");
			builder.OpenElement(28, "div");
			builder.AddAttribute(29, "class", "k-drawer-items");
			builder.AddAttribute(30, "role", "menubar");
			builder.AddAttribute(31, "aria-orientation", "vertical");
			builder.OpenElement(32, "ul");
			builder.OpenElement(33, "li");
			builder.AddAttribute(34, "class", "k-drawer-item ");
			// Creating the callback with this as receiver makes Blazor re-render this component
			// after the click is handled.
			builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(CloseAuthenticationSettings)));
			builder.AddAttribute(36, "title", "Close");
			builder.AddMarkupContent(37, "<i class=\"fa fas fa-times\"></i>");
			builder.CloseElement(); // li
			builder.CloseElement(); // ul
			builder.CloseElement(); // k-drawer-items
			builder.CloseElement(); // content-drawer
			builder.CloseElement(); // app-bar-buttons
			builder.CloseElement(); // header-container
			builder.CloseElement(); // header

			builder.AddMarkupContent(38, "\r\n\r\n\t");

			// Content
			builder.OpenElement(39, "div");
			builder.AddAttribute(40, "class", "content");
			builder.OpenComponent<MudLayout>(41);
			builder.AddAttribute(42, "Class", "content");
			builder.AddAttribute(43, "ChildContent", (RenderFragment)BuildContent);
			builder.CloseComponent();
			builder.CloseElement();

			builder.AddMarkupContent(60, "\r\n\t");

			// Footer
			builder.OpenElement(61, "div");
			builder.AddAttribute(62, "class", "footer");
			builder.OpenElement(63, "div");
			builder.AddAttribute(64, "Id", "mainview_div_footer_version");
			builder.AddAttribute(65, "class", "footer-versioninfo");
			builder.AddContent(66, VersionNumber);
			builder.CloseElement();
			builder.AddMarkupContent(67, "\r\n\t\t<div class=\"footer-filler\"></div>");
			builder.CloseElement();
		}

		private RenderFragment BuildNotificationTemplate(NotificationModel context)
		{
			return builder =>
			{
				builder.OpenElement(9, "div");
				builder.AddAttribute(10, "class", "error-notification-alert");
				// This is a plain string attribute, so it is emitted as inline JavaScript; it
				// relies on jQuery's $ to hide the notification's outer containers in the browser.
				builder.AddAttribute(11, "onclick", "$(this).closest('.k-notification-container').parent().parent().hide()");
				builder.OpenElement(12, "p");
				builder.AddAttribute(13, "class", "error-notification-alert-message");
				// Casting to MarkupString makes any HTML in the notification text render as markup
				// instead of being escaped.
				builder.AddContent(14, (MarkupString)context.Text);
				builder.CloseElement();
				builder.CloseElement();
			};
		}

		private void BuildContent(RenderTreeBuilder builder)
		{
			// A second Error wrapper encloses only the sidebar.
			builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(44);
			builder.AddAttribute(45, "ChildContent", (RenderFragment)BuildSideBar);
			builder.CloseComponent();

			builder.AddMarkupContent(49, "\r\n\t\t\t");

			builder.OpenElement(50, "div");
			builder.AddAttribute(51, "class", "content-drawer");
			builder.AddMarkupContent(52, "<div class=\"k-drawer-items\" role=\"menubar\" aria-orientation=\"vertical\"><ul></ul></div>\r\n\t\t\t\t");
			builder.OpenElement(53, "div");
			builder.AddAttribute(54, "class", "content-drawer-body");
			builder.OpenElement(55, "div");
			builder.AddAttribute(56, "class", "content-drawer-body-item");
			builder.OpenElement(57, "div");
			builder.AddAttribute(58, "class", "administration-container localhost-authentication-settings");
			// AuthenticationView is rendered with no parameters, so the actual settings come
			// entirely from that component.
			builder.OpenComponent<AuthenticationView>(59);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		private void BuildSideBar(RenderTreeBuilder builder)
		{
			builder.OpenComponent<SideBarContainer>(46);
			// The current field values are passed on every render, so the StateHasChanged calls in
			// the service handlers are what push new state into SideBarContainer.
			builder.AddAttribute(47, "Open", _sideBarOpen);
			builder.AddAttribute(48, "Options", _sideBarOptions);
			builder.CloseComponent();
		}

		#endregion

		#region Protected Methods

		protected override async Task OnInitializedAsync()
		{
			// These subscriptions must stay paired with the removals in Dispose.
			_sideBarService.OnShowSideBar += OnShowSideBar;
			_sideBarService.OnCloseSideBar += OnCloseSideBar; ;

			await base.OnInitializedAsync();
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// This runs on every render, not just the first, because the reference is only
			// captured once a render has finished.
			_notificationService.Notification = _notificationReference;

			if (firstRender)
			{
				DotNetObjectReference<LocalhostAuthenticationSettingsView> objRef = DotNetObjectReference.Create(this);
				// Hands the JavaScript side a handle it can use to invoke .NET methods on this
				// instance.
				await _jsRuntime.InvokeVoidAsync("window.setAppBodyDotNetInstance", objRef);
			}

			await base.OnAfterRenderAsync(firstRender);
		}

		#endregion			

		#region Private Methods

		private void ViewOptionsOnOnChanged()
		{
			try
			{
				StateHasChanged();
			}
			catch (Exception e)
			{
				// Errors thrown while requesting a re-render are shown through the notify service
				// instead of propagating.
				_notificationService.ShowError(e);
			}
		}

		private async void OnCloseSideBar()
		{
			// InvokeAsync moves the work onto the renderer's context, because the service may
			// raise the event from another thread.
			await InvokeAsync(() =>
			{
				_sideBarOpen = false;
				StateHasChanged();
			});
		}

		private async void OnShowSideBar(SideBarOptions options)
		{
			await InvokeAsync(() =>
			{
				// Options are assigned before the open flag within a single dispatch, so the
				// re-render sees both values together.
				_sideBarOptions = options;
				_sideBarOpen = true;
				StateHasChanged();
			});
		}

		public void Dispose()
		{
			// Detaching stops the service from calling handlers on this component after it has
			// been disposed.
			_sideBarService.OnShowSideBar -= OnShowSideBar;
			_sideBarService.OnCloseSideBar -= OnCloseSideBar;
		}

		#endregion
	}
}
