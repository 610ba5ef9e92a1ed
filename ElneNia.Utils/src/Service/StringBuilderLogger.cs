/*
 * Implements an ILogger that collects every message in memory in LogData, one line per call, with
 * no level filtering, timestamp or separate exception text.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ElneNia.Utils.Service
{
    public class StringBuilderLogger
        : ILogger
    {
        public StringBuilder LogData { get; } = new StringBuilder();

        /// <summary>
        /// No scope is kept; null is returned.
        /// </summary>
        public IDisposable BeginScopeImpl(object state)
        {
            return null;
        }

        // accepts every log level
        public bool IsEnabled(LogLevel logLevel) => true;

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            var data = string.Empty;

            // Without a formatter, an empty line is still appended, which keeps one line per call.
            if (formatter != null)
            {
                data = formatter(state, exception);
            }

            LogData.AppendLine(data);
        }

        public void Log(LogLevel logLevel, int eventId, object state, Exception exception,
            Func<object, Exception, string> formatter)
        {
            var data = string.Empty;

            if (formatter != null)
            {
                data = formatter(state, exception);
            }

            LogData.AppendLine(data);
        }
    }
}
