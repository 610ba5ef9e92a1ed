// Stand-in for Telerik UI for Blazor: buttons, toggle buttons, button groups, drop-down and split buttons as plain HTML buttons.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    /// <summary>A button with an optional icon class (Icon is a class name string) that raises OnClick.</summary>
    public abstract class TelerikButtonBase : TelerikComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
        /// <summary>
        /// Icon is used here only as class text on an &lt;i class="k-icon …"&gt; element. Telerik's
        /// Icon takes SvgIcon or FontIcon values and renders icon markup from them.
        /// </summary>
        [Parameter] public object Icon { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public string ThemeColor { get; set; }

        protected void BuildButton(RenderTreeBuilder builder, string cssClass, string type, Func<MouseEventArgs, Task> click, bool? pressed = null)
        {
            if (!Visible)
                return;
            builder.OpenElement(0, "button");
            AddRootAttributes(builder, Css(cssClass, pressed == true ? "k-selected" : null));
            builder.AddAttribute(1, "type", type);
            builder.AddAttribute(2, "title", Title);
            builder.AddAttribute(3, "disabled", !Enabled);
            if (pressed.HasValue)
                builder.AddAttribute(4, "aria-pressed", pressed.Value ? "true" : "false");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click));
            BuildIcon(builder, Icon);
            builder.AddContent(8, ChildContent);
            builder.CloseElement();
        }

        internal static void BuildIcon(RenderTreeBuilder builder, object icon)
        {
            if (icon == null || icon is string s && s.Length == 0)
                return;
            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", Css("k-icon", icon.ToString()));
            builder.CloseElement();
        }
    }

    public class TelerikButton : TelerikButtonBase
    {
        [Parameter] public ButtonType ButtonType { get; set; } = ButtonType.Submit;

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            BuildButton(builder, "k-button", ButtonType.ToString().ToLowerInvariant(), e => OnClick.InvokeAsync(e));
    }

    /// <summary>A button that keeps a pressed state (Selected / SelectedChanged).</summary>
    public class TelerikToggleButton : TelerikButtonBase
    {
        [Parameter] public bool Selected { get; set; }
        [Parameter] public EventCallback<bool> SelectedChanged { get; set; }

        [CascadingParameter] internal TelerikButtonGroup Group { get; set; }

        protected override void OnInitialized() => Group?.Register(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            BuildButton(builder, "k-button k-toggle-button", "button", ToggleAsync, Selected);

        private async Task ToggleAsync(MouseEventArgs e)
        {
            if (Group != null && Group.SelectionMode == ButtonGroupSelectionMode.Single && Selected)
                return;
            Selected = !Selected;
            if (Selected && Group != null)
                await Group.OnSelectedAsync(this);
            await SelectedChanged.InvokeAsync(Selected);
            await OnClick.InvokeAsync(e);
        }

        internal Task UnselectAsync()
        {
            Selected = false;
            StateHasChanged();
            return SelectedChanged.InvokeAsync(false);
        }
    }

    public class ButtonGroupToggleButton : TelerikToggleButton
    {
    }

    /// <summary>Groups toggle buttons; in single mode selecting one unselects the others.</summary>
    public class TelerikButtonGroup : TelerikComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public ButtonGroupSelectionMode SelectionMode { get; set; }

        private readonly List<TelerikToggleButton> _buttons = new();

        internal void Register(TelerikToggleButton button) => _buttons.Add(button);

        internal async Task OnSelectedAsync(TelerikToggleButton selected)
        {
            if (SelectionMode != ButtonGroupSelectionMode.Single)
                return;
            foreach (var button in _buttons.Where(b => b != selected && b.Selected).ToList())
                await button.UnselectAsync();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-button-group");
            builder.OpenComponent<CascadingValue<TelerikButtonGroup>>(1);
            builder.AddComponentParameter(2, "Value", this);
            builder.AddComponentParameter(3, "IsFixed", true);
            builder.AddComponentParameter(4, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>Popup settings the callers set on drop-down widgets; the stand-in's popups are plain lists.</summary>
    public class PopupSettingsBase : ComponentBase
    {
        /// <summary>
        /// None of these popup settings is read in this stub; the drop-down lists render with fixed
        /// inline styles. Telerik applies Class, Height, Width and the animation to the popup.
        /// </summary>
        [Parameter] public string Class { get; set; }
        [Parameter] public string Height { get; set; }
        [Parameter] public string MaxHeight { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public string AnimationDuration { get; set; }
    }

    public class DropDownButtonPopupSettings : PopupSettingsBase { }
    public class SplitButtonPopupSettings : PopupSettingsBase { }
    public class DropDownListPopupSettings : PopupSettingsBase { }
    public class ComboBoxPopupSettings : PopupSettingsBase { }
    public class MultiSelectPopupSettings : PopupSettingsBase { }

    /// <summary>A button that opens a list of DropDownButtonItem; a click on an item raises its OnClick and closes the list.</summary>
    public class TelerikDropDownButton : TelerikButtonBase
    {
        [Parameter] public RenderFragment DropDownButtonContent { get; set; }
        [Parameter] public RenderFragment DropDownButtonItems { get; set; }
        [Parameter] public RenderFragment DropDownButtonSettings { get; set; }

        protected bool Open { get; set; }

        internal Task CloseAsync()
        {
            Open = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected virtual Task OnMainClickAsync(MouseEventArgs e)
        {
            Open = !Open;
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible)
                return;
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "k-dropdown-button-wrapper");
            builder.AddAttribute(12, "style", "position:relative;display:inline-block;");
            var content = ChildContent;
            ChildContent = DropDownButtonContent ?? content;
            BuildButton(builder, "k-button k-menu-button", "button", OnMainClickAsync);
            ChildContent = content;
            BuildToggle(builder);
            builder.AddContent(13, DropDownButtonSettings);
            builder.OpenElement(14, "ul");
            builder.AddAttribute(15, "class", "k-menu-group k-popup");
            // The list opens and closes only through its buttons or a click on an item, so a click
            // elsewhere leaves it open. Telerik closes the popup when focus leaves it.
            builder.AddAttribute(16, "style", Open ? "position:absolute;z-index:1000;list-style:none;margin:0;padding:0;background:white;border:1px solid #ccc;" : "display:none;");
            builder.OpenComponent<CascadingValue<TelerikDropDownButton>>(17);
            builder.AddComponentParameter(18, "Value", this);
            builder.AddComponentParameter(19, "IsFixed", true);
            builder.AddComponentParameter(20, "ChildContent", DropDownButtonItems);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected virtual void BuildToggle(RenderTreeBuilder builder)
        {
        }
    }

    /// <summary>A main button (OnClick) with a second button that opens the items.</summary>
    public class TelerikSplitButton : TelerikDropDownButton
    {
        [Parameter] public RenderFragment SplitButtonContent { get; set; }
        [Parameter] public RenderFragment SplitButtonItems { get; set; }
        [Parameter] public RenderFragment SplitButtonSettings { get; set; }

        protected override void OnParametersSet()
        {
            DropDownButtonContent = SplitButtonContent;
            DropDownButtonItems = SplitButtonItems;
            DropDownButtonSettings = SplitButtonSettings;
        }

        protected override Task OnMainClickAsync(MouseEventArgs e) => OnClick.InvokeAsync(e);

        protected override void BuildToggle(RenderTreeBuilder builder)
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "k-button k-split-button-arrow");
            builder.AddAttribute(33, "disabled", !Enabled);
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open = !Open));
            builder.AddContent(35, "\u25BE");
            builder.CloseElement();
        }
    }

    public class DropDownButtonItem : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
        [Parameter] public object Icon { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;

        [CascadingParameter] internal TelerikDropDownButton Owner { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "li");
            builder.AddAttribute(1, "class", TelerikComponentBase_Css("k-menu-item", Enabled ? null : "k-disabled", Class));
            builder.AddAttribute(2, "title", Title);
            builder.AddAttribute(3, "style", "cursor:pointer;padding:2px 8px;");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
            TelerikButtonBase.BuildIcon(builder, Icon);
            builder.AddContent(9, ChildContent);
            builder.CloseElement();
        }

        private async Task ClickAsync(MouseEventArgs e)
        {
            if (!Enabled)
                return;
            if (Owner != null)
                await Owner.CloseAsync();
            await OnClick.InvokeAsync(e);
        }

        internal static string TelerikComponentBase_Css(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    public class SplitButtonItem : DropDownButtonItem
    {
    }
}
