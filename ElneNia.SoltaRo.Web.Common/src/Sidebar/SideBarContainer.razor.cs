/*
 * Renders a right-anchored temporary drawer that hosts a component chosen at run time, with a
 * header close button, an optional save button and an optional help panel. Options supplies the
 * hosted component's type and parameters plus save and close callbacks. The hosted instance,
 * captured after rendering, is read back as ISideBarHelp to fill the documentation areas and is
 * passed to the save callback. Closing goes through the injected side bar service, whose
 * save-enabled event drives the save button. Exceptions in the lifecycle methods and the save and
 * open-change handlers are caught and passed to the notification service instead of propagating.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;

/// <summary>
/// Builds its UI in code with a RenderTreeBuilder, and the fields below are read on each render, so
/// changing any of them needs a StateHasChanged or an event callback before it shows up.
/// </summary>
public class SideBarContainer : ComponentBase
{
	[Inject]
    private IJSRuntime jsRuntime { get; set; }
	[Inject]
    private IJSRuntime JsRuntime { get; set; }
	[Inject]
    private IUserNotifyService? _notificationService { get; set; }

    [Inject]
    ISideBarService? _sideBarService { get; set; }
    [Parameter]
    public SideBarOptions? Options { get; set; }

    [Parameter]
    public bool Open { get; set; }

    public DynamicComponent? ComponentControlRef { get; set; } = null;

    /// <summary>
    /// Render key for the block that wraps the hosted component. It starts null and gets a new
    /// tick-based string each time the drawer's open state changes, so the diff discards and
    /// recreates the hosted component instead of reusing the old instance.
    /// </summary>
    private string _sideBarKey = null;

    /// <summary>
    /// Bound to the save button's Enabled parameter. It is reset to true on every parameter set and
    /// is otherwise changed only through the service's save-enabled event.
    /// </summary>
    public bool SaveEnabled { get; set; } = false;

    /// <summary>
    /// Null until a reference capture has run after a render. It is also null when the hosted
    /// component does not implement ISideBarHelp, and in that case both documentation areas are
    /// left out.
    /// </summary>
    public ISideBarHelp? SideBarHelp
    {
        get { return ComponentControlRef?.Instance as ISideBarHelp; }   
    }

    /// <summary>
    /// Falls back to MudDrawer when Options or its ComponentType is null.
    /// </summary>
    public Type? ComponentType => Options?.ComponentType ?? typeof(MudDrawer);

    /// <summary>
    /// Sequence numbers are fixed literals that are unique across the whole tree, including frames
    /// emitted only in conditional branches, so the diff can match frames between renders. New
    /// frames need new numbers, not reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "Anchor", MudBlazor.Anchor.Right);
        builder.AddComponentParameter(3, "Width", "500px");
        builder.AddComponentParameter(4, "Variant", MudBlazor.DrawerVariant.Temporary);
        // Raised by MudDrawer when it changes its own open state, apart from the header close
        // button, which calls the service directly.
        builder.AddComponentParameter(5, "OpenChanged", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(SideBarOpenChanged)));
        builder.AddComponentParameter(6, "Class", "edit-drawer-container");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<MudDrawerHeader>(8);
            drawer.AddComponentParameter(9, "Class", "edit-drawer-header");
            drawer.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenElement(11, "div");
                header.AddAttribute(12, "class", "edit-drawer-header-text");
                header.AddContent(13, Options.Title);
                header.CloseElement();
                header.AddMarkupContent(14, "\r\n        ");
                header.OpenComponent<TelerikButton>(15);
                header.AddComponentParameter(16, "Class", "close-button");
                header.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => _sideBarService.CloseDrawer())));
                header.AddComponentParameter(18, "Icon", (object)"k-icon fa fas fa-lg fa-times");
                header.AddComponentParameter(19, "FillMode", "flat");
                header.CloseComponent();
            }));
            drawer.CloseComponent();
            drawer.AddMarkupContent(20, "\r\n    ");
            drawer.OpenComponent<MudDrawerContainer>(21);
            drawer.AddComponentParameter(22, "Class", "edit-drawer-content");
            drawer.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
            {
                // SideBarHelp reads the instance captured by an earlier render, not the one being
                // built now, so the title reflects the previously captured component until a later
                // render.
                if (HasDocumentationTitle())
                {
                    content.OpenElement(24, "div");
                    content.AddAttribute(25, "class", "edit-drawer-doc-title");
                    content.AddContent(26, SideBarHelp?.DocumentationTitle);
                    content.CloseElement();
                }

                content.OpenElement(27, "div");
                content.AddAttribute(28, "class", "edit-drawer-control");
                content.SetKey(_sideBarKey);
                content.OpenComponent<Error>(29);
                content.AddAttribute(30, "ChildContent", (RenderFragment)(control =>
                {
                    control.OpenComponent<DynamicComponent>(31);
                    control.AddComponentParameter(32, "Type", ComponentType);
                    control.AddComponentParameter(33, "Parameters", (IDictionary<string, object>)Options.Parameters);
                    // Replaces the stored reference after each render; its Instance is what
                    // SideBarHelp and OnSave read.
                    control.AddComponentReferenceCapture(34, value => ComponentControlRef = (DynamicComponent)value);
                    control.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(35, "\r\n        ");

                content.OpenElement(36, "div");
                content.AddAttribute(37, "class", "edit-drawer-save-container");
                // The save area is always in the tree and is only hidden with CSS when ShowSave is
                // false, so its button and callback exist either way.
                content.AddAttribute(38, "style", "display: " + (Options.ShowSave ? "inherit" : "none"));
                content.OpenComponent<TelerikButton>(39);
                content.AddComponentParameter(40, "Enabled", SaveEnabled);
                content.AddComponentParameter(41, "Class", "save-button");
                content.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnSave)));
                content.AddComponentParameter(43, "Title", "Save Changes");
                content.AddComponentParameter(44, "FillMode", "solid");
                content.AddComponentParameter(45, "Rounded", "lg");
                content.AddComponentParameter(46, "Size", "lg");
                content.AddAttribute(47, "ChildContent", (RenderFragment)(save =>
                {
                    save.AddMarkupContent(48, "<i class=\"fa far fa-floppy-disk\"></i>");
                    save.AddMarkupContent(49, "<span>Save & Close</span>");
                }));
                content.CloseComponent();
                content.CloseElement();

                // The help area appears only when the hosted component supplies non-empty
                // Documentation. The toggle's chevron and the docs text both follow _showHelp.
                if (HasDocumentation())
                {
                    content.OpenElement(50, "div");
                    content.AddAttribute(51, "class", "edit-drawer-docs");
                    content.OpenElement(52, "div");
                    content.AddAttribute(53, "class", "docs-header");
                    content.OpenElement(54, "div");
                    content.AddAttribute(55, "class", "docs-title");
                    content.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ToggleHelp)));
                    content.AddContent(57, "Help");
                    content.CloseElement();
                    content.AddMarkupContent(58, "\r\n                    ");

                    content.OpenComponent<TelerikButton>(59);
                    content.AddComponentParameter(60, "Class", "component-help-button");
                    content.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ToggleHelp)));
                    content.AddComponentParameter(62, "Title", "Show/Hide Help");
                    content.AddAttribute(63, "ChildContent", (RenderFragment)(toggle =>
                    {
                        if (_showHelp)
                            toggle.AddMarkupContent(64, "<i class=\"fa far fa-chevron-down \"></i>");
                        else
                            toggle.AddMarkupContent(65, "<i class=\"fa far fa-chevron-up \"></i>");
                    }));
                    content.CloseComponent();

                    // Uses the hosted component's DocumentationUrl when it is non-empty and
                    // otherwise the fixed address in the else branch. Both open it through
                    // jsRuntime.LaunchNewTab.
                    if (!string.IsNullOrEmpty(SideBarHelp?.DocumentationUrl))
                    {
                        content.OpenComponent<TelerikButton>(66);
                        content.AddComponentParameter(67, "Class", "component-help-button");
                        content.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await jsRuntime.LaunchNewTab(SideBarHelp.DocumentationUrl))));
                        content.AddComponentParameter(69, "Title", "Show/Hide Help");
                        content.AddAttribute(70, "ChildContent", (RenderFragment)(link =>
                        {
                            link.AddMarkupContent(71, "<i class=\"fa far fa-question-circle \"></i>");
                        }));
                        content.CloseComponent();
                    }
                    else
                    {
                        content.OpenComponent<TelerikButton>(72);
                        content.AddComponentParameter(73, "Class", "component-help-button");
                        content.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await jsRuntime.LaunchNewTab("https://docs.example/soltaro"))));
                        content.AddComponentParameter(75, "Title", "Show/Hide Help");
                        content.AddAttribute(76, "ChildContent", (RenderFragment)(link =>
                        {
                            link.AddMarkupContent(77, "<i class=\"fa far fa-question-circle \"></i>");
                        }));
                        content.CloseComponent();
                    }
                    content.CloseElement();

                    if (_showHelp)
                    {
                        content.OpenElement(78, "div");
                        content.AddAttribute(79, "class", "docs-text");
                        content.AddContent(80, SideBarHelp?.DocumentationTitle);
                        content.AddContent(81, " ");
                        content.AddContent(82, SideBarHelp?.Documentation);
                        content.CloseElement();
                    }
                    content.CloseElement();
                }
            }));
            drawer.CloseComponent();
        }));
        builder.CloseComponent();
    }

	protected override void OnInitialized()
	{
		// Lets the service switch the save button on and off after the initial reset in
		// OnParametersSet.
		_sideBarService.OnSaveEnabledChanged += OnOnSaveEnabledChanged;
	}

	/// <summary>
	/// Runs before OnParametersSetAsync on each parameter update, so the save button is re-enabled
	/// whenever the parent passes new parameters, which overrides any earlier disable from the
	/// service.
	/// </summary>
	protected override void OnParametersSet()
	{
        //Initial save force 
		SaveEnabled = true;

        base.OnParametersSet();
	}

	/// <summary>
	/// Called from the service event rather than from a UI callback, so it must request the
	/// re-render itself.
	/// </summary>
	private void OnOnSaveEnabledChanged(bool enabled)
	{
        SaveEnabled = enabled;
        StateHasChanged();
	}

	protected override async Task OnParametersSetAsync()
    {
        try
        {
            // This runs before any await, so a null Options is replaced before the render that
            // follows this method's synchronous part. That render dereferences Options.Title,
            // Parameters and ShowSave.
            if (Options == null) Options = new();

            // The JS function is invoked only for drawers that show a save button. If it fails,
            // the error is caught below and reported, and base.OnParametersSetAsync is skipped.
            if (Options.ShowSave)
                await JsRuntime.InvokeVoidAsync("removeOverlayClick");

            await base.OnParametersSetAsync();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public bool HasDocumentation()
    {
        return !string.IsNullOrEmpty(SideBarHelp?.Documentation);
    }

    public bool HasDocumentationTitle()
    {
        return !string.IsNullOrEmpty(SideBarHelp?.DocumentationTitle);
    }

    /// <summary>
    /// Both opening and closing refresh the render key. Only closing with Options present runs
    /// CloseCallback, replaces Options with a new default instance, closes through the service and
    /// re-renders.
    /// </summary>
    async Task SideBarOpenChanged(bool newValue)
    {
        try
        {
            _sideBarKey = DateTime.Now.Ticks.ToString();

            if (!newValue && Options != null)
                await InvokeAsync(() =>
                {
                    Options.CloseCallback?.Invoke();
                    Options = new();
                    _sideBarService.CloseDrawer();
                    StateHasChanged();
                });
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Passes the hosted instance to SaveCallback, or null if none was captured; a missing callback
    /// or a null task skips the await. The drawer closes only after the save task finishes, so an
    /// exception from the callback leaves it open and is shown as an error.
    /// </summary>
    async Task OnSave()
    {
        try
        {
			var saveTask = Options.SaveCallback?.Invoke(ComponentControlRef?.Instance);
			if (saveTask != null)
				await saveTask;

			_sideBarService.CloseDrawer();
		}
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// ToggleHelp is wired through EventCallback with this component as receiver, so Blazor
    /// re-renders after each click without an explicit StateHasChanged.
    /// </summary>
    bool _showHelp = false;
    private void ToggleHelp()
    {
        _showHelp = !_showHelp;
    }
}
