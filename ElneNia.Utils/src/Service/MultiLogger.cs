/*
 * Implements an ILogger that forwards every log call to each logger in its list, in list order.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.Utils.Service
{
    public class MultiLogger : ILogger
    {
        internal sealed class NullDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public List<ILogger> Loggers { get; }

        public MultiLogger()
        {
            Loggers = new List<ILogger>();
        }

        /// <summary>
        /// The given list is kept by reference, not copied, so later changes to it change where
        /// messages go.
        /// </summary>
        public MultiLogger(List<ILogger> loggers)
        {
            Loggers = loggers;
        }

        public MultiLogger(params ILogger[] loggers)
        {
            Loggers = loggers.ToList();
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Loggers.ForEach(x => x.Log(logLevel, eventId, state, exception, formatter));
        }

        /// <summary>
        /// The enabled state comes from the first logger alone; an empty list is never enabled.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            if (!Loggers.Any())
                return false;

            return Loggers.First().IsEnabled(logLevel);

        }

        /// <summary>
        /// A real scope is opened only when there is exactly one logger; with none or several, a
        /// do-nothing disposable is returned.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            if (Loggers.Count == 1)
            {
                return Loggers.First().BeginScope(state);
            }
            return new NullDisposable();
        }
    }
}
