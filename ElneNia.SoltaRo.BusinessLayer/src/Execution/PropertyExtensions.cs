/*
 * Extension methods that look up a public property by name through reflection on the object's
 * runtime type.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution;

public static class PropertyExtensions
{
    public static bool HasProperty(this object obj, string propertyName)
    {
        return obj.GetType().GetProperty(propertyName) != null;
    }

    public static T? GetPropertyValue<T>(this object obj, string propName)
    {
        // A missing property or a null value both yield default(T); otherwise the boxed value is
        // cast to T.
        return obj.GetType().GetProperty(propName)?.GetValue(obj, null) is object value ? (T?)value : default;
    }
}
