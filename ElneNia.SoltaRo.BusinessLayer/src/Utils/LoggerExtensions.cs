using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace ElneNia.Utils.Static.Logging;

/// <summary>
/// Method-call logging with one named parameter, as the callers of this part write it.
/// </summary>
public static class LoggerExtensions
{
    public static void LogCall(this ILogger logger, object instance, string name, object value, [CallerMemberName] string memberName = "")
    {
        logger.LogCall(instance, new Dictionary<string, string> { [name] = value?.ToString() }, memberName);
    }

    /// <summary>
    /// Method-call logging with one or two (name, value) pairs.
    /// </summary>
    public static void LogCall<T>(this ILogger logger, object instance, (string Name, T Value) first, [CallerMemberName] string memberName = "")
    {
        logger.LogCall(instance, new Dictionary<string, string> { [first.Name] = first.Value?.ToString() }, memberName);
    }

    public static void LogCall<T1, T2>(this ILogger logger, object instance, (string Name, T1 Value) first, (string Name, T2 Value) second, [CallerMemberName] string memberName = "")
    {
        logger.LogCall(instance, new Dictionary<string, string> { [first.Name] = first.Value?.ToString(), [second.Name] = second.Value?.ToString() }, memberName);
    }
}
