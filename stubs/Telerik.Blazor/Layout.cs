// Stand-in for Telerik UI for Blazor: toolbar, splitter, tab strip, loaders, animation container, notification, form and root component as plain HTML.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    /// <summary>Renders its ChildContent; a container the callers put around the app.</summary>
    public class TelerikRootComponent : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
    }

    public class TelerikToolBar : TelerikComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-toolbar", "display:flex;flex-wrap:wrap;align-items:center;gap:4px;");
            builder.AddAttribute(1, "role", "toolbar");
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }
    }

    public class ToolBarButton : TelerikButton
    {
        public ToolBarButton() => ButtonType = ButtonType.Button;
    }

    public class ToolBarToggleButton : TelerikToggleButton
    {
    }

    public class ToolBarButtonGroup : TelerikButtonGroup
    {
    }

    public class ToolBarSeparator : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddMarkupContent(0, "<span class=\"k-separator\" style=\"border-left:1px solid #ccc;align-self:stretch;\"></span>");
    }

    public class ToolBarSpacer : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder) =>
            builder.AddMarkupContent(0, "<span class=\"k-spacer\" style=\"flex:1;\"></span>");
    }

    public class ToolBarTemplateItem : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public string Class { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible)
                return;
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "k-toolbar-item" : "k-toolbar-item " + Class);
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }
    }

    /// <summary>Lays its panes side by side (horizontal) or stacked (vertical).</summary>
    public class TelerikSplitter : TelerikComponentBase
    {
        /// <summary>
        /// There are no split bars between panes here, so the user cannot drag to resize them as in
        /// Telerik's splitter.
        /// </summary>
        [Parameter] public RenderFragment SplitterPanes { get; set; }
        [Parameter] public SplitterOrientation Orientation { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-splitter", "display:flex;flex-direction:" + (Orientation == SplitterOrientation.Horizontal ? "row" : "column") + ";");
            builder.AddContent(1, SplitterPanes);
            builder.CloseElement();
        }
    }

    /// <summary>One pane: Size fixes its extent, Min and Max bound it; a collapsible pane can be hidden (Collapsed).</summary>
    public class SplitterPane : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public string Size { get; set; }
        [Parameter] public EventCallback<string> SizeChanged { get; set; }
        [Parameter] public string Min { get; set; }
        [Parameter] public string Max { get; set; }
        [Parameter] public bool Collapsible { get; set; }
        [Parameter] public bool Collapsed { get; set; }
        [Parameter] public EventCallback<bool> CollapsedChanged { get; set; }
        /// <summary>
        /// Resizable is ignored and SizeChanged is never raised, because nothing here resizes a
        /// pane. Scrollable is ignored too, since every pane gets overflow:auto.
        /// </summary>
        [Parameter] public bool Resizable { get; set; } = true;
        [Parameter] public bool Scrollable { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "k-pane" : "k-pane " + Class);
            var style = Collapsed ? "display:none;" : Size != null ? $"flex:0 0 {Size};" : "flex:1 1 auto;";
            if (Min != null)
                style += $"min-width:{Min};";
            if (Max != null)
                style += $"max-width:{Max};";
            builder.AddAttribute(2, "style", style + "overflow:auto;");
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
            if (Collapsible)
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "class", "k-splitbar-collapse");
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
                builder.AddContent(8, Collapsed ? "\u203A" : "\u2039");
                builder.CloseElement();
            }
        }

        private Task ToggleAsync()
        {
            Collapsed = !Collapsed;
            return CollapsedChanged.InvokeAsync(Collapsed);
        }
    }

    /// <summary>Tabs whose headers switch the one shown (ActiveTabIndex / ActiveTabIndexChanged).</summary>
    public class TelerikTabStrip : TelerikComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public int ActiveTabIndex { get; set; }
        [Parameter] public EventCallback<int> ActiveTabIndexChanged { get; set; }
        [Parameter] public TabPosition TabPosition { get; set; }
        [Parameter] public bool PersistTabContent { get; set; }

        private readonly List<TabStripTab> _tabs = new();

        internal IReadOnlyList<TabStripTab> Tabs => _tabs;

        internal void AddTab(TabStripTab tab)
        {
            _tabs.Add(tab);
            StateHasChanged();
        }

        internal void RemoveTab(TabStripTab tab)
        {
            if (_tabs.Remove(tab))
                StateHasChanged();
        }

        internal bool IsActive(TabStripTab tab) => _tabs.IndexOf(tab) == ActiveTabIndex;

        /// <summary>Redraws the headers when a tab's title or visibility changed.</summary>
        internal void TabChanged() => StateHasChanged();

        private async Task ActivateAsync(int index)
        {
            ActiveTabIndex = index;
            await ActiveTabIndexChanged.InvokeAsync(index);
            foreach (var tab in _tabs)
                tab.Redraw();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var side = TabPosition is TabPosition.Left or TabPosition.Right;
            var after = TabPosition is TabPosition.Bottom or TabPosition.Right;
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-tabstrip", "display:flex;flex-direction:" + (side ? after ? "row-reverse" : "row" : after ? "column-reverse" : "column") + ";");
            builder.OpenElement(1, "ul");
            builder.AddAttribute(2, "class", "k-tabstrip-items");
            builder.AddAttribute(3, "style", "display:flex;list-style:none;margin:0;padding:0;gap:8px;flex-direction:" + (side ? "column" : "row") + ";");
            for (var i = 0; i < _tabs.Count; i++)
            {
                var tab = _tabs[i];
                if (!tab.Visible)
                    continue;
                var index = i;
                builder.OpenElement(4, "li");
                builder.AddAttribute(5, "class", i == ActiveTabIndex ? "k-item k-active" : "k-item");
                builder.AddAttribute(6, "style", i == ActiveTabIndex ? "cursor:pointer;font-weight:bold;" : "cursor:pointer;");
                if (!tab.Disabled)
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateAsync(index)));
                builder.AddContent(8, tab.HeaderTemplate ?? (b => b.AddContent(0, tab.Title)));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "k-tabstrip-content-wrapper");
            builder.AddAttribute(11, "style", "flex:1;");
            builder.OpenComponent<CascadingValue<TelerikTabStrip>>(12);
            builder.AddComponentParameter(13, "Value", this);
            builder.AddComponentParameter(14, "IsFixed", true);
            builder.AddComponentParameter(15, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class TabStripTab : ComponentBase, IDisposable
    {
        [Parameter] public string Title { get; set; }
        [Parameter] public RenderFragment HeaderTemplate { get; set; }
        [Parameter] public RenderFragment Content { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public string Class { get; set; }

        [CascadingParameter] public TelerikTabStrip TabStrip { get; set; }

        private string _shape;

        protected override void OnInitialized() => TabStrip?.AddTab(this);

        protected override void OnParametersSet()
        {
            var shape = $"{Title}|{Visible}|{Disabled}";
            if (_shape != null && shape != _shape)
                TabStrip?.TabChanged();
            _shape = shape;
        }

        internal void Redraw() => StateHasChanged();

        public void Dispose() => TabStrip?.RemoveTab(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var active = TabStrip == null || TabStrip.IsActive(this);
            if (!Visible || !active && TabStrip?.PersistTabContent != true)
                return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", string.IsNullOrEmpty(Class) ? "k-tabstrip-content" : "k-tabstrip-content " + Class);
            if (!active)
                builder.AddAttribute(2, "style", "display:none;");
            builder.AddContent(3, Content);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }

    /// <summary>Covers its place with a wait message while Visible.</summary>
    public class TelerikLoaderContainer : TelerikComponentBase
    {
        [Parameter] public bool Visible { get; set; } = true;
        [Parameter] public string Text { get; set; } = "Loading...";
        [Parameter] public RenderFragment Template { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible)
                return;
            builder.OpenElement(0, "div");
            // Only Text or Template is shown, with none of the animated loading indicator that
            // Telerik draws beside the text.
            AddRootAttributes(builder, "k-loader-container", "position:absolute;inset:0;display:flex;align-items:center;justify-content:center;background:rgba(255,255,255,.6);z-index:100;");
            builder.AddContent(1, Template ?? (b => b.AddContent(0, Text)));
            builder.CloseElement();
        }
    }

    public class TelerikLoader : TelerikComponentBase
    {
        [Parameter] public bool Visible { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible)
                return;
            builder.OpenElement(0, "span");
            AddRootAttributes(builder, "k-loader");
            builder.AddAttribute(1, "role", "progressbar");
            // Shows a plain ellipsis character where Telerik draws an animated indicator.
            builder.AddContent(2, "\u2026");
            builder.CloseElement();
        }
    }

    /// <summary>A popup placed at Top/Left that ShowAsync, HideAsync and ToggleAsync open and close.</summary>
    public class TelerikAnimationContainer : TelerikComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string Top { get; set; }
        [Parameter] public string Left { get; set; }
        /// <summary>
        /// AnimationType and AnimationDuration are ignored, so the popup appears and vanishes at
        /// once, where Telerik animates it.
        /// </summary>
        [Parameter] public AnimationType AnimationType { get; set; }
        [Parameter] public int AnimationDuration { get; set; }

        public bool Shown { get; private set; }

        public Task ShowAsync() => SetShownAsync(true);
        public Task HideAsync() => SetShownAsync(false);
        public Task ToggleAsync() => SetShownAsync(!Shown);

        private Task SetShownAsync(bool shown)
        {
            Shown = shown;
            StateHasChanged();
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Shown)
                return;
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-animation-container", $"position:absolute;z-index:1000;background:white;{(Top == null ? "" : "top:" + Top + ";")}{(Left == null ? "" : "left:" + Left + ";")}");
            builder.AddContent(1, ChildContent);
            builder.CloseElement();
        }
    }

    /// <summary>One message a notification shows; it closes by itself after CloseAfter milliseconds (0 keeps it).</summary>
    public class NotificationModel
    {
        public string Text { get; set; }
        public string ThemeColor { get; set; }
        /// <summary>
        /// Icon and ShowIcon are never read by this stub, so no icon is drawn, unlike Telerik's
        /// notification, which can show one beside the text.
        /// </summary>
        public string Icon { get; set; }
        public int CloseAfter { get; set; } = 5000;
        public bool Closable { get; set; } = true;
        public bool ShowIcon { get; set; } = true;
    }

    /// <summary>Shows the messages passed to Show in a corner of the page, each through Template when given.</summary>
    public class TelerikNotification : TelerikComponentBase
    {
        [Parameter] public RenderFragment<NotificationModel> Template { get; set; }
        /// <summary>
        /// AnimationType and AnimationDuration are ignored here as well, so messages appear and
        /// leave without animation.
        /// </summary>
        [Parameter] public AnimationType AnimationType { get; set; }
        [Parameter] public int AnimationDuration { get; set; }
        [Parameter] public NotificationHorizontalPosition HorizontalPosition { get; set; } = NotificationHorizontalPosition.Right;
        [Parameter] public NotificationVerticalPosition VerticalPosition { get; set; } = NotificationVerticalPosition.Bottom;

        private readonly List<NotificationModel> _shown = new();

        public IReadOnlyList<NotificationModel> Notifications => _shown;

        public void Show(NotificationModel model)
        {
            _shown.Add(model);
            InvokeAsync(StateHasChanged);
            if (model.CloseAfter > 0)
                _ = Task.Delay(model.CloseAfter).ContinueWith(_ => InvokeAsync(() => Hide(model)));
        }

        public void Show(string text, string themeColor = null) => Show(new NotificationModel { Text = text, ThemeColor = themeColor });

        public void Hide(NotificationModel model)
        {
            if (_shown.Remove(model))
                StateHasChanged();
        }

        public void HideAll()
        {
            _shown.Clear();
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (_shown.Count == 0)
                return;
            var x = HorizontalPosition switch { NotificationHorizontalPosition.Left => "left:8px;", NotificationHorizontalPosition.Center => "left:50%;transform:translateX(-50%);", _ => "right:8px;" };
            var y = VerticalPosition == NotificationVerticalPosition.Top ? "top:8px;" : "bottom:8px;";
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-notification-group", "position:fixed;z-index:10001;" + x + y);
            foreach (var model in _shown.ToList())
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "k-animation-container");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", Css("k-notification-container", "k-notification", model.ThemeColor == null ? null : "k-notification-" + model.ThemeColor));
                builder.AddAttribute(5, "style", "background:white;border:1px solid #ccc;padding:6px 10px;margin:4px;");
                if (Template != null)
                    builder.AddContent(6, Template(model));
                else
                    builder.AddContent(7, model.Text);
                if (model.Closable)
                {
                    builder.OpenElement(8, "button");
                    builder.AddAttribute(9, "type", "button");
                    builder.AddAttribute(10, "class", "k-notification-close-action");
                    builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Hide(model)));
                    builder.AddContent(12, "\u00D7");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>An edit form over Model with the callers' validation, items and buttons.</summary>
    public class TelerikForm : TelerikComponentBase
    {
        [Parameter] public object Model { get; set; }
        [Parameter] public RenderFragment FormValidation { get; set; }
        /// <summary>
        /// When FormItems is null, nothing is drawn for the fields, whereas Telerik's form
        /// generates editors from Model's properties.
        /// </summary>
        [Parameter] public RenderFragment FormItems { get; set; }
        [Parameter] public RenderFragment FormButtons { get; set; }
        [Parameter] public EventCallback<EditContext> OnValidSubmit { get; set; }
        [Parameter] public EventCallback<EditContext> OnSubmit { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Model);
            builder.AddComponentParameter(2, "class", Css("k-form", Class));
            if (OnSubmit.HasDelegate)
                builder.AddComponentParameter(3, "OnSubmit", OnSubmit);
            else if (OnValidSubmit.HasDelegate)
                builder.AddComponentParameter(4, "OnValidSubmit", OnValidSubmit);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment<EditContext>)(context => b =>
            {
                b.AddContent(0, FormValidation);
                b.AddContent(1, FormItems);
                b.AddContent(2, FormButtons);
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>One field of a form: the caller's Template, or the field's label.</summary>
    public class FormItem : ComponentBase
    {
        [Parameter] public string Field { get; set; }
        [Parameter] public string LabelText { get; set; }
        [Parameter] public RenderFragment Template { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "k-form-field");
            // Without a Template only the label text appears. Telerik's form item also renders an
            // editor bound to Field.
            builder.AddContent(2, Template ?? (b => b.AddContent(0, LabelText ?? Field)));
            builder.CloseElement();
        }
    }

    /// <summary>A file picker; OnSelect gets the chosen files.</summary>
    public class TelerikUpload : TelerikComponentBase
    {
        [Parameter] public bool Multiple { get; set; } = true;
        /// <summary>
        /// OnSelect here takes Blazor's InputFileChangeEventArgs rather than Telerik's
        /// UploadSelectEventArgs, and the chosen files are only picked, never uploaded.
        /// </summary>
        [Parameter] public EventCallback<InputFileChangeEventArgs> OnSelect { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InputFile>(0);
            builder.AddComponentParameter(1, "OnChange", OnSelect);
            builder.AddComponentParameter(2, "multiple", Multiple);
            builder.AddComponentParameter(3, "class", Css("k-upload", Class));
            builder.CloseComponent();
        }
    }
}
