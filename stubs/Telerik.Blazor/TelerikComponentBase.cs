// Stand-in for Telerik UI for Blazor: the shared base of the plain-HTML components and the field helpers they use.
using System.Collections;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    /// <summary>Base of every stand-in component: id, class, size and the attributes no parameter takes.</summary>
    public abstract class TelerikComponentBase : ComponentBase
    {
        [Parameter] public string Id { get; set; }
        [Parameter] public string Class { get; set; }
        [Parameter] public string Width { get; set; }
        [Parameter] public string Height { get; set; }
        [Parameter] public string Size { get; set; }
        [Parameter] public string FillMode { get; set; }
        [Parameter] public string Rounded { get; set; }

        /// <summary>Attributes that match no parameter; plain values are copied onto the root element.</summary>
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> AdditionalAttributes { get; set; }

        /// <summary>Writes id, class, style and the plain extra attributes on the element just opened.</summary>
        protected void AddRootAttributes(RenderTreeBuilder builder, string cssClass, string style = null)
        {
            if (AdditionalAttributes != null)
                foreach (var pair in AdditionalAttributes)
                    if (pair.Value is string or bool or int or double or decimal or long)
                        builder.AddAttribute(900, pair.Key, pair.Value);
            builder.AddAttribute(901, "id", Id);
            builder.AddAttribute(902, "class", Css(cssClass, FillMode == null ? null : cssClass + "-" + FillMode, Class));
            var css = Css(style, Width == null ? null : "width:" + Width + ";", Height == null ? null : "height:" + Height + ";");
            if (!string.IsNullOrEmpty(css))
                builder.AddAttribute(903, "style", css);
        }

        protected static string Css(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>Reads fields of the callers' items by name (TextField, ValueField, Field, ItemsField...).</summary>
    public static class FieldAccessor
    {
        /// <summary>The value of a property path on the item, or null when the item has no such property.</summary>
        public static object Get(object item, string field)
        {
            if (item == null || string.IsNullOrEmpty(field))
                return null;
            object current = item;
            foreach (var name in field.Split('.'))
            {
                if (current == null)
                    return null;
                if (current is IDictionary dictionary)
                {
                    current = dictionary.Contains(name) ? dictionary[name] : null;
                    continue;
                }
                var member = Member(current.GetType(), name);
                if (member == null)
                    return null;
                current = member is PropertyInfo property ? property.GetValue(current) : ((FieldInfo)member).GetValue(current);
            }
            return current;
        }

        public static bool Has(object item, string field) =>
            item != null && !string.IsNullOrEmpty(field) && (item is IDictionary d ? d.Contains(field) : Member(item.GetType(), field) != null);

        /// <summary>The public property or field of that name: exact case first, the most derived one when hidden.</summary>
        private static MemberInfo Member(Type type, string name)
        {
            var members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m is PropertyInfo { CanRead: true } p && p.GetIndexParameters().Length == 0 || m is FieldInfo)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return members.FirstOrDefault(m => m.Name == name && m.DeclaringType == type)
                ?? members.FirstOrDefault(m => m.Name == name)
                ?? members.FirstOrDefault();
        }

        /// <summary>The field's value when the item has it, else the item itself (lists of plain strings or numbers).</summary>
        public static object GetOrSelf(object item, string field) => Has(item, field) ? Get(item, field) : item;

        public static string Text(object value, string format = null)
        {
            if (value == null)
                return "";
            if (!string.IsNullOrEmpty(format))
                return format.Contains('{') ? string.Format(CultureInfo.CurrentCulture, format, value) : value is IFormattable f ? f.ToString(format, CultureInfo.CurrentCulture) : value.ToString();
            return value.ToString();
        }

        public static bool IsTrue(object item, string field) => Get(item, field) is true;

        public static IEnumerable<object> Children(object item, string field) =>
            (Get(item, field) as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();

        /// <summary>Converts a value to T, as needed when a field value or a typed-in string becomes a bound value.</summary>
        public static bool TryConvert<T>(object value, out T result)
        {
            result = default;
            if (value == null || value is string s0 && s0.Length == 0 && typeof(T) != typeof(string))
                return Nullable.GetUnderlyingType(typeof(T)) != null || !typeof(T).IsValueType;
            if (value is T t)
            {
                result = t;
                return true;
            }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object converted;
                if (target.IsEnum)
                    converted = value is string es ? Enum.Parse(target, es, true) : Enum.ToObject(target, value);
                else if (target == typeof(DateTime) && value is string ds)
                    converted = DateTime.Parse(ds, CultureInfo.InvariantCulture);
                else if (target == typeof(TimeSpan) && value is string ts)
                    converted = TimeSpan.Parse(ts, CultureInfo.InvariantCulture);
                else if (target == typeof(Guid) && value is string gs)
                    converted = Guid.Parse(gs);
                else
                    converted = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                result = (T)converted;
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                return false;
            }
        }
    }
}
