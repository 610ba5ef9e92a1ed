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
}
