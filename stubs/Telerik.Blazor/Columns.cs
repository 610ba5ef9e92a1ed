// Stand-in for Telerik UI for Blazor: grid and tree-list columns, command columns and buttons; columns register with the table that holds them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    /// <summary>A table (grid or tree list) that its columns register with.</summary>
    public interface IColumnHost
    {
        void AddColumn(ColumnBase column);
        void RemoveColumn(ColumnBase column);
    }

    /// <summary>One column: header Title, cell text from Field (with DisplayFormat) or from Template.</summary>
    public abstract class ColumnBase : ComponentBase, IDisposable
    {
        [Parameter] public string Field { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public bool? Visible { get; set; }
        [Parameter] public bool Sortable { get; set; } = true;
        [Parameter] public bool Filterable { get; set; } = true;
        [Parameter] public bool Resizable { get; set; } = true;
        [Parameter] public bool Editable { get; set; } = true;
        [Parameter] public bool Locked { get; set; }
        [Parameter] public Type FieldType { get; set; }
        [Parameter] public FilterMenuType? FilterMenuType { get; set; }
        [Parameter] public ColumnTextAlign? TextAlign { get; set; }
        [Parameter] public string DisplayFormat { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public string HeaderClass { get; set; }
        [Parameter] public RenderFragment<object> Template { get; set; }
        [Parameter] public RenderFragment HeaderTemplate { get; set; }

        [CascadingParameter] public IColumnHost Host { get; set; }

        public bool IsVisible => Visible != false;

        private string _shape;

        protected override void OnInitialized() => Host?.AddColumn(this);

        /// <summary>Tells the table to draw again when a setting it reads from the column changed.</summary>
        protected override void OnParametersSet()
        {
            var shape = $"{Visible}|{Title}|{Width}|{Field}|{DisplayFormat}";
            if (_shape != null && shape != _shape)
                (Host as ColumnHostNotify)?.ColumnChanged();
            _shape = shape;
        }

        public void Dispose() => Host?.RemoveColumn(this);

        /// <summary>The content of this column's cell for one row.</summary>
        public virtual void BuildCell(RenderTreeBuilder builder, object item)
        {
            if (Template != null)
                builder.AddContent(0, Template(item));
            else
                builder.AddContent(1, FieldAccessor.Text(FieldAccessor.Get(item, Field), DisplayFormat));
        }

        public virtual void BuildHeader(RenderTreeBuilder builder)
        {
            if (HeaderTemplate != null)
                builder.AddContent(0, HeaderTemplate);
            else
                builder.AddContent(1, Title ?? Field);
        }

        public string CellStyle => TextAlign == null ? null : "text-align:" + TextAlign.Value.ToString().ToLowerInvariant() + ";";
    }

    public class GridColumn : ColumnBase
    {
        [Parameter] public GridFilterEditorType? FilterEditorType { get; set; }
        [Parameter] public string FilterEditorFormat { get; set; }
        [Parameter] public bool Groupable { get; set; } = true;
        [Parameter] public bool Reorderable { get; set; } = true;
    }

    public class TreeListColumn : ColumnBase
    {
        /// <summary>The column that carries the expand toggle and the indent.</summary>
        [Parameter] public bool Expandable { get; set; }
        [Parameter] public decimal? MaxResizableWidth { get; set; }
        [Parameter] public decimal? MinResizableWidth { get; set; }
    }

    /// <summary>A column whose cells hold the caller's command buttons; ChildContent gets the row's item.</summary>
    public class GridCommandColumn : ColumnBase
    {
        [Parameter] public RenderFragment<object> ChildContent { get; set; }

        public override void BuildCell(RenderTreeBuilder builder, object item)
        {
            builder.OpenComponent<CascadingValue<CommandRow>>(0);
            builder.AddComponentParameter(1, "Value", new CommandRow(item));
            builder.AddComponentParameter(2, "ChildContent", ChildContent?.Invoke(item));
            builder.CloseComponent();
        }

        public override void BuildHeader(RenderTreeBuilder builder) => builder.AddContent(0, Title);
    }

    public class TreeListCommandColumn : GridCommandColumn
    {
    }

    /// <summary>The row a command button stands in.</summary>
    public sealed record CommandRow(object Item);

    public class GridCommandEventArgs : EventArgs
    {
        public object Item { get; set; }
        public string Field { get; set; }
        public object Value { get; set; }
        public bool IsNew { get; set; }
        public bool IsCancelled { get; set; }
    }

    public class TreeListCommandEventArgs : GridCommandEventArgs
    {
        public object ParentItem { get; set; }
    }

    /// <summary>A button in a command column or a toolbar; OnClick gets the row's item.</summary>
    public abstract class CommandButtonBase<TArgs> : TelerikComponentBase where TArgs : GridCommandEventArgs, new()
    {
        [Parameter] public string Command { get; set; }
        [Parameter] public object Icon { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public bool ShowInEdit { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public EventCallback<TArgs> OnClick { get; set; }

        [CascadingParameter] public CommandRow Row { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            AddRootAttributes(builder, "k-button k-grid-command");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "title", Title);
            builder.AddAttribute(3, "disabled", !Enabled);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClick.InvokeAsync(new TArgs { Item = Row?.Item })));
            TelerikButtonBase.BuildIcon(builder, Icon);
            builder.AddContent(8, ChildContent ?? (Icon == null ? b => b.AddContent(0, Title) : null));
            builder.CloseElement();
        }
    }

    public class GridCommandButton : CommandButtonBase<GridCommandEventArgs>
    {
    }

    public class TreeListCommandButton : CommandButtonBase<TreeListCommandEventArgs>
    {
    }

    /// <summary>A column of check boxes that select rows.</summary>
    public class TreeListCheckboxColumn : ColumnBase
    {
        [Parameter] public bool SelectAll { get; set; }

        public override void BuildCell(RenderTreeBuilder builder, object item)
        {
            var host = Host as ISelectionHost;
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "checkbox");
            builder.AddAttribute(2, "class", "k-checkbox");
            builder.AddAttribute(3, "checked", host?.IsSelected(item) == true);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => host?.ToggleSelectionAsync(item, true) ?? Task.CompletedTask));
            // The click stays on the box: the row's own click would toggle the selection back.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);
            builder.CloseElement();
        }

        public override void BuildHeader(RenderTreeBuilder builder)
        {
            if (HeaderTemplate != null)
                builder.AddContent(0, HeaderTemplate);
        }
    }

    public class GridCheckboxColumn : TreeListCheckboxColumn
    {
    }

    /// <summary>A table that redraws when one of its columns changes.</summary>
    public interface ColumnHostNotify
    {
        void ColumnChanged();
    }

    /// <summary>A table that keeps a selection its check-box column toggles.</summary>
    public interface ISelectionHost
    {
        bool IsSelected(object item);
        Task ToggleSelectionAsync(object item, bool additive);
    }
}
