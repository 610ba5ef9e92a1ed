// Stand-in for Telerik UI for Blazor: text, number, date, check box and switch inputs as plain HTML inputs with two-way binding.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    /// <summary>Value, ValueChanged and OnChange as every bound input takes them.</summary>
    public abstract class TelerikInputBase<TValue> : TelerikComponentBase
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
        [Parameter] public EventCallback<object> OnChange { get; set; }
        [Parameter] public EventCallback<object> OnBlur { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public bool ReadOnly { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public string Title { get; set; }
        /// <summary>
        /// DebounceDelay is ignored here. Telerik's text inputs wait that long after typing before
        /// raising ValueChanged, but in this stub a keystroke raises nothing.
        /// </summary>
        [Parameter] public int DebounceDelay { get; set; }
        [Parameter] public int? TabIndex { get; set; }

        /// <summary>Sets the value and tells the caller, as a user's edit does.</summary>
        protected async Task SetValueAsync(TValue value)
        {
            // ValueChanged and OnChange both fire, one after the other, on the DOM change event,
            // which the browser raises on blur or commit. Telerik raises ValueChanged as the user
            // edits and OnChange only on blur or Enter.
            Value = value;
            await ValueChanged.InvokeAsync(value);
            await OnChange.InvokeAsync(value);
        }

        protected void AddInputAttributes(RenderTreeBuilder builder)
        {
            builder.AddAttribute(910, "disabled", !Enabled);
            builder.AddAttribute(911, "readonly", ReadOnly);
            builder.AddAttribute(912, "placeholder", Placeholder);
            builder.AddAttribute(913, "title", Title);
            if (TabIndex.HasValue)
                builder.AddAttribute(914, "tabindex", TabIndex.Value);
            builder.AddAttribute(915, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => OnBlur.InvokeAsync(Value)));
        }

        /// <summary>One input element of the given type whose change sets the value.</summary>
        protected void BuildInput(RenderTreeBuilder builder, string type, string cssClass, string text, Func<string, TValue?> parse)
        {
            builder.OpenElement(0, "input");
            AddRootAttributes(builder, cssClass);
            builder.AddAttribute(1, "type", type);
            builder.AddAttribute(2, "value", text);
            AddInputAttributes(builder);
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(parse(e.Value as string))));
            builder.CloseElement();
        }
    }

    public class TelerikTextBox : TelerikInputBase<string>
    {
        [Parameter] public int? MaxLength { get; set; }
        [Parameter] public RenderFragment TextBoxPrefixTemplate { get; set; }
        [Parameter] public RenderFragment TextBoxSuffixTemplate { get; set; }

        private ElementReference _input;

        public ValueTask FocusAsync() => _input.FocusAsync();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            AddRootAttributes(builder, "k-textbox");
            builder.AddContent(1, TextBoxPrefixTemplate);
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "text");
            builder.AddAttribute(4, "value", Value);
            if (MaxLength.HasValue)
                builder.AddAttribute(5, "maxlength", MaxLength.Value);
            AddInputAttributes(builder);
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value as string)));
            builder.AddElementReferenceCapture(7, r => _input = r);
            builder.CloseElement();
            builder.AddContent(8, TextBoxSuffixTemplate);
            builder.CloseElement();
        }
    }

    public class TelerikTextArea : TelerikInputBase<string>
    {
        [Parameter] public int? Rows { get; set; }
        [Parameter] public TextAreaResizeMode? ResizeMode { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "textarea");
            AddRootAttributes(builder, "k-textarea", ResizeMode == TextAreaResizeMode.None ? "resize:none;" : null);
            if (Rows.HasValue)
                builder.AddAttribute(1, "rows", Rows.Value);
            builder.AddAttribute(2, "value", Value);
            AddInputAttributes(builder);
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetValueAsync(e.Value as string)));
            builder.CloseElement();
        }
    }

    public class TelerikNumericTextBox<T> : TelerikInputBase<T>
    {
        [Parameter] public T Min { get; set; }
        [Parameter] public T Max { get; set; }
        [Parameter] public T Step { get; set; }
        /// <summary>
        /// Format and Decimals are ignored: the value is written in the invariant culture and
        /// "step" is always "any". Telerik formats the shown number and spins by Step with its
        /// arrow buttons.
        /// </summary>
        [Parameter] public string Format { get; set; }
        [Parameter] public int? Decimals { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            AddRootAttributes(builder, "k-numerictextbox");
            builder.AddAttribute(1, "type", "number");
            builder.AddAttribute(2, "value", Convert.ToString(Value, CultureInfo.InvariantCulture));
            if (Min != null && !EqualityComparer<T>.Default.Equals(Min, default) || Max != null && !EqualityComparer<T>.Default.Equals(Max, default))
            {
                builder.AddAttribute(3, "min", Convert.ToString(Min, CultureInfo.InvariantCulture));
                builder.AddAttribute(4, "max", Convert.ToString(Max, CultureInfo.InvariantCulture));
            }
            builder.AddAttribute(5, "step", "any");
            AddInputAttributes(builder);
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputChange));
            builder.CloseElement();
        }

        private Task OnInputChange(ChangeEventArgs e)
        {
            if (!FieldAccessor.TryConvert<T>(e.Value as string, out var value))
                return Task.CompletedTask;
            if (Max is IComparable max && value is IComparable high && !EqualityComparer<T>.Default.Equals(Max, default) && high.CompareTo(max) > 0)
                value = Max;
            if (Min is IComparable min && value is IComparable low && low.CompareTo(min) < 0)
                value = Min;
            return SetValueAsync(value);
        }
    }

    /// <summary>Date, date-time and time pickers as the browser's own inputs.</summary>
    public abstract class TelerikDateInputBase<T> : TelerikInputBase<T>
    {
        /// <summary>
        /// Format is ignored, because the browser's native picker decides how the date looks. Min
        /// and Max are never written to the input, so, unlike Telerik, nothing limits the range
        /// while picking.
        /// </summary>
        [Parameter] public string Format { get; set; }
        [Parameter] public T Min { get; set; }
        [Parameter] public T Max { get; set; }

        protected abstract string InputType { get; }
        protected abstract string WireFormat { get; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            object value = Value;
            var text = value switch
            {
                DateTime d => d.ToString(WireFormat, CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString(WireFormat, CultureInfo.InvariantCulture),
                TimeSpan t => t.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
                TimeOnly t => t.ToString("HH:mm", CultureInfo.InvariantCulture),
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _ => ""
            };
            BuildInput(builder, InputType, "k-datetimepicker", text, Parse);
        }

        private T Parse(string text)
        {
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (string.IsNullOrEmpty(text))
                return default;
            object parsed;
            if (target == typeof(TimeSpan))
                parsed = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            else if (target == typeof(TimeOnly))
                parsed = TimeOnly.Parse(text, CultureInfo.InvariantCulture);
            else if (target == typeof(DateOnly))
                parsed = DateOnly.Parse(text, CultureInfo.InvariantCulture);
            else if (target == typeof(DateTimeOffset))
                parsed = DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            else if (InputType == "time")
                parsed = ((object)Value is DateTime old ? old.Date : DateTime.Today) + TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            else
                parsed = DateTime.Parse(text, CultureInfo.InvariantCulture);
            return (T)parsed;
        }
    }

    public class TelerikDatePicker<T> : TelerikDateInputBase<T>
    {
        protected override string InputType => "date";
        protected override string WireFormat => "yyyy-MM-dd";
    }

    public class TelerikDateTimePicker<T> : TelerikDateInputBase<T>
    {
        protected override string InputType => "datetime-local";
        protected override string WireFormat => "yyyy-MM-ddTHH:mm";
    }

    public class TelerikTimePicker<T> : TelerikDateInputBase<T>
    {
        protected override string InputType => "time";
        protected override string WireFormat => "HH:mm";
    }

    /// <summary>A check box bound to bool or bool?; a null value shows as indeterminate.</summary>
    public class TelerikCheckBox<TValue> : TelerikInputBase<TValue>
    {
        [Parameter] public bool Indeterminate { get; set; }
        [Parameter] public EventCallback<bool> IndeterminateChanged { get; set; }
        [Parameter] public bool IsIndeterminate { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            AddRootAttributes(builder, "k-checkbox");
            builder.AddAttribute(1, "type", "checkbox");
            builder.AddAttribute(2, "checked", (object)Value is true);
            builder.AddAttribute(3, "indeterminate", Indeterminate || IsIndeterminate);
            AddInputAttributes(builder);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputChange));
            builder.CloseElement();
        }

        private async Task OnInputChange(ChangeEventArgs e)
        {
            if (Indeterminate)
            {
                Indeterminate = false;
                await IndeterminateChanged.InvokeAsync(false);
            }
            if (FieldAccessor.TryConvert<TValue>(e.Value is bool b ? b : (object)"true".Equals(e.Value as string, StringComparison.OrdinalIgnoreCase), out var value))
                await SetValueAsync(value);
        }
    }

    /// <summary>
    /// Renders exactly as the check box above, with none of Telerik's switch track or on and off
    /// labels.
    /// </summary>
    public class TelerikSwitch<TValue> : TelerikCheckBox<TValue>
    {
    }

    public class TelerikProgressBar : TelerikComponentBase
    {
        [Parameter] public double Value { get; set; }
        [Parameter] public double Max { get; set; } = 100;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "progress");
            AddRootAttributes(builder, "k-progressbar");
            builder.AddAttribute(1, "value", Value.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(2, "max", Max.ToString(CultureInfo.InvariantCulture));
            builder.CloseElement();
        }
    }
}
