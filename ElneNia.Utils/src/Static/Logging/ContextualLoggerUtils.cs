/*
 * Extension helpers that write lifecycle and action messages through Microsoft.Extensions.Logging,
 * each wrapped in a scope of key/value properties so that providers which record scopes can tag
 * the entry. LogConstruction, LogCall and LogDisposal check the level first and log a single
 * message inside a short-lived scope. CreateHostedScope and CreateUserActionScope open a scope,
 * log one Information message inside it and return the still-open scope to the caller.
 * CreateContextualLogger builds a LoggerWithContext, which forwards everything to an inner logger
 * but reopens its fixed context dictionary as a scope around every Log call.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace ElneNia.Utils.Static.Logging
{
    public static class ContextualLoggerUtils
    {
        public static void LogConstruction(this ILogger logger, object instance, Dictionary<string, string> data = null)
        {
            // The level check comes first so that nothing, not even the scope dictionary, is
            // allocated when Debug is off; LogDebug still filters the message again.
            if (!logger.IsEnabled(LogLevel.Debug)) return;

            using (logger.BeginScope(new Dictionary<string, object>() { ["Type"] = "Constructor" }))
            {
                if (data != null)
                {
                    // The whole data dictionary is passed as one structured argument, so how it
                    // renders depends on the logging provider.
                    logger.LogDebug("Constructing {classType} with configuration: {configuration}", instance.GetType().Name, data);
                }
                else
                {
                    logger.LogDebug("Constructing {classType}", instance.GetType().Name);
                }
            }
        }

        /// <summary>
        /// The compiler fills memberName with the calling method or property name, so callers
        /// normally pass only instance and data; the name also goes into the scope under Method.
        /// </summary>
        public static void LogCall(this ILogger logger, object instance, Dictionary<string, string> data = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (!logger.IsEnabled(LogLevel.Trace)) return;

            using (logger.BeginScope(new Dictionary<string, object>() { ["Type"] = "Method", ["Method"] = memberName }))
            {
                if (data != null)
                {
                    logger.LogTrace("Calling {classType}.{memberName} with params: {params}", instance.GetType().Name, memberName, data);
                }
                else
                {
                    logger.LogTrace("Calling {classType}.{memberName}", instance.GetType().Name, memberName);
                }
            }
        }

        public static void LogDisposal(this ILogger logger, object instance, Dictionary<string, string> data = null)
        {
            if (!logger.IsEnabled(LogLevel.Trace)) return;

            using (logger.BeginScope(new Dictionary<string, object>() { ["Type"] = "Dispose", ["Method"] = "Dispose" }))
            {
                if (data != null)
                {
                    logger.LogTrace("Calling {classType}.Dispose with context: {context}", instance.GetType().Name, data);
                }
                else
                {
                    logger.LogTrace("Calling {classType}.Dispose", instance.GetType().Name);
                }
            }
        }

        /// <summary>
        /// The returned scope is still open and the caller must dispose it; every message logged
        /// before then, starting with the Starting message here, carries Caller and Service.
        /// </summary>
        public static IDisposable CreateHostedScope(this ILogger logger, object instance)
        {
            var scope = logger.BeginScope(new Dictionary<string, object>()
            {
                ["Caller"] = "Hosted",
                ["Service"] = instance.GetType().Name,
            });

            logger.LogInformation("Starting Hosted Service '{service}'", instance.GetType().Name);

            return scope;
        }

        /// <summary>
        /// This follows the same pattern as CreateHostedScope: the Information message is written
        /// inside the new scope, and the caller ends the scope by disposing the result.
        /// </summary>
        public static IDisposable CreateUserActionScope(this ILogger logger, string userAction)
        {
            var scope = logger.BeginScope(new Dictionary<string, object>()
            {
                ["UserAction"] = userAction,
            });

            logger.LogInformation("User Action Invoked '{action}'", userAction);

            return scope;
        }

        /// <summary>
        /// The arguments are read as alternating keys and values, so ("Job", "Import", "Id", "7")
        /// gives {Job: Import, Id: 7}; the break drops a trailing key with no value, and a repeated
        /// key keeps its last value.
        /// </summary>
        public static ILogger<T> CreateContextualLogger<T>(this ILoggerFactory loggerFactory, params string[] contextDataPairs)
        {
            var dictionary = new Dictionary<string, object>();

            for (var i = 0; i < contextDataPairs.Length; i += 2)
            {
                var key = contextDataPairs[i];
                if (i + 1 >= contextDataPairs.Length) break;

                var value = contextDataPairs[i + 1];
                
                dictionary[key] = value;
            }

            return new LoggerWithContext<T>(loggerFactory.CreateLogger(typeof(T)), dictionary);
        }
    }

    /// <summary>
    /// This decorator wraps another ILogger: IsEnabled and BeginScope pass straight through, and
    /// only Log adds behaviour. The constructor stores the context dictionary by reference, so
    /// later changes to it show up in later entries.
    /// </summary>
    public class LoggerWithContext<T> : ILogger<T>
    {
        private readonly ILogger _mainLogger;
        private readonly Dictionary<string, object> _contextData;

        public LoggerWithContext(ILogger mainLogger, Dictionary<string, object> contextData)
        {
            _mainLogger = mainLogger;
            _contextData = contextData;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return _mainLogger.BeginScope(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _mainLogger.IsEnabled(logLevel);
        }

        /// <summary>
        /// The scope lives only for this one call, so the context pairs appear on every entry from
        /// this logger but are not left active afterwards; the inner logger does the level check.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Wrap the _contextData dictionary in a scope
            using (BeginScope(_contextData))
            {
                _mainLogger.Log(logLevel, eventId, state, exception, formatter);
            }
        }
    }
}
