using Microsoft.Extensions.Logging;
using System;

namespace ElneNia.Utils.Static.Logging
{
    /// <summary>
    /// ILogger&lt;T&gt; over a plain ILogger: every call goes to the wrapped logger, so a typed
    /// logger can be handed out (or registered as the open generic ILogger&lt;&gt;) from one logger.
    /// </summary>
    public class TypedLogger<T> : ILogger<T>
    {
        private readonly ILogger _logger;

        public TypedLogger(ILogger logger)
        {
            _logger = logger;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            _logger.Log(logLevel, eventId, state, exception, formatter);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _logger.IsEnabled(logLevel);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return _logger.BeginScope(state);
        }
    }
}
