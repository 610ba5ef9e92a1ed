/*
 * Builds the signed-in app's page by hand in a render tree: a notification component, the header,
 * the side bar container, a drawer list with one item per entry of Tabs, and the view of the
 * selected tab. Clicking an item sets CurrentNavigation, and the click's event callback makes the
 * component render again, so the drawer marks the new item and the body swaps to that tab's view.
 * The side bar's open state and options come from ISideBarService events, which are subscribed in
 * OnInitializedAsync and removed in Dispose. After each render the captured notification component
 * is handed to IUserNotifyService, so notices sent through that service show on this page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Pages;

/// <summary>
/// Shell of the signed-in app: the header, the tabs that the app navigates by, the side bar and
/// the view of the current tab.
/// </summary>
public class AppBody : ComponentBase, IDisposable
{
    /// <summary>
    /// The tabs, in the order shown: key, title, icon and the view that the tab shows. A view is
    /// joined here once it is in the build.
    /// </summary>
    public static readonly List<(string Key, string Title, string Icon, Type? View)> Tabs = new()
    {
        ("jobs", "Jobs", "fa-file-chart-column", typeof(JobEditor.JobsTabview)),
        ("monitor", "Activity", "fa-compass", typeof(Monitor.ActivityView)),
        ("scheduling", "Scheduling", "fa-calendar", typeof(Scheduling.SchedulingView)),
        ("addressbook", "Address Book", "fa-address-book", typeof(AddressBook.AddressBookView)),
        ("datacollection", "Data Collection", "fa-table-list", typeof(DataCollection.DataCollectionView)),
        ("journals", "Journals", "fa-book", typeof(Journals.JournalsSummaryView)),
        ("eliminations", "Eliminations", "fa-scale-balanced", typeof(Eliminations.IntercompanyEliminationsView)),
        ("reports", "Journal Reports", "fa-file-lines", typeof(Reports.JournalsReportsView)),
        ("settings", "Administration", "fa-cogs", typeof(Administration.AdministrationView)),
    };

    [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
    [Inject] private ISideBarService _sideBarService { get; set; } = null!;

    /// <summary>
    /// Filled by the reference capture during rendering, so it is null until the first render has
    /// run; OnAfterRenderAsync relies on that order.
    /// </summary>
    private TelerikNotification? _notificationReference;
    /// <summary>
    /// Drives the Open parameter of SideBarContainer and changes only through the service's show
    /// and close events.
    /// </summary>
    private bool _sideBarOpen;
    private SideBarOptions? _sideBarOptions;

    /// <summary>
    /// Starts on the first tab, "jobs", and afterwards only takes keys of Tabs from drawer clicks.
    /// </summary>
    public string CurrentNavigation { get; private set; } = Tabs[0].Key;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered first with a reference capture, so the component exists and
        // _notificationReference is set by the time OnAfterRenderAsync passes it on.
        builder.OpenComponent<TelerikNotification>(0);
        builder.AddComponentReferenceCapture(1, r => _notificationReference = (TelerikNotification)r);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "header-container");
        builder.AddMarkupContent(4, "<div Id=\"mainview_div_logo\" class=\"logo\" align=\"center\"></div><span Id=\"mainview_div_apptitle\" class=\"app-bar-title\">Enterprise Report Distribution</span>");
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "content");
        builder.OpenComponent<SideBarContainer>(7);
        // The container only sees new values when this component renders again, which is why the
        // side bar handlers call StateHasChanged.
        builder.AddComponentParameter(8, "Open", _sideBarOpen);
        builder.AddComponentParameter(9, "Options", _sideBarOptions);
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "content-drawer");
        builder.OpenElement(12, "ul");
        builder.AddAttribute(13, "class", "k-drawer-items");
        builder.AddAttribute(14, "role", "menubar");
        // Every item reuses the sequence numbers 15 to 20, as Blazor expects inside a loop; SetKey
        // with the tab key lets the diff match each li to its tab rather than by position.
        foreach (var tab in Tabs)
        {
            builder.OpenElement(15, "li");
            builder.SetKey(tab.Key);
            builder.AddAttribute(16, "Id", "mainview_button_nav_" + tab.Key);
            // The selected tab gets "k-drawer-item k-selected"; the others get "k-drawer-item "
            // with a trailing space.
            builder.AddAttribute(17, "class", "k-drawer-item " + (CurrentNavigation == tab.Key ? "k-selected" : ""));
            builder.AddAttribute(18, "title", tab.Title);
            // The callback has this component as receiver, so after the click Blazor renders this
            // component again and the new CurrentNavigation takes effect; the lambda keeps the tab
            // of its own iteration.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CurrentNavigation = tab.Key));
            builder.AddMarkupContent(20, $"<span class=\"k-icon fa far {tab.Icon}\"></span><span class=\"k-item-text\">{tab.Title}</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "content-drawer-body-item");
        // First throws when no tab has the key; it finds one because CurrentNavigation only holds
        // keys taken from Tabs, as long as no entry is removed from the list.
        var view = Tabs.First(x => x.Key == CurrentNavigation).View;
        // A tab whose View is null shows an empty body.
        if (view != null)
        {
            // The view gets no parameters. When the tab changes, a different component type
            // appears at the same sequence, so the old view is disposed and a new instance is
            // created; a view's state does not survive switching away and back.
            builder.OpenComponent(23, view);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override Task OnInitializedAsync()
    {
        // Dispose removes these handlers; without that the service would keep a reference to this
        // component and call into it after it is gone.
        _sideBarService.OnShowSideBar += OnShowSideBar;
        _sideBarService.OnCloseSideBar += OnCloseSideBar;
        return base.OnInitializedAsync();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not only the first, and hands over the same captured instance
        // each time.
        _notificationService.Notification = _notificationReference!;
        return base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// The service raises its events from code that may run outside the renderer's context, so the
    /// handlers use InvokeAsync to change the fields and call StateHasChanged on the renderer's
    /// dispatcher.
    /// </summary>
    private async void OnCloseSideBar()
    {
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
            // Options are set before Open in the same dispatched step, so the container gets both
            // in one render.
            _sideBarOptions = options;
            _sideBarOpen = true;
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        _sideBarService.OnShowSideBar -= OnShowSideBar;
        _sideBarService.OnCloseSideBar -= OnCloseSideBar;
    }
}
