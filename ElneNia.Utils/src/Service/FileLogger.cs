/*
 * Implements an ILogger that appends timestamped lines to a text file, creating the file's
 * directory if it is missing. Both constructors open the file for append with AutoFlush on, so
 * each line reaches the file as soon as it is written. Level filtering comes from a wrapped base
 * logger when one is given, and otherwise from the verbose and trace flags. Writes are serialized
 * on a private lock, and any exception raised while logging is swallowed rather than passed to the
 * caller. Dispose closes the file.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;

namespace ElneNia.Utils.Service
{
    public class FileLogger
        : ILogger, IDisposable
    {
        private readonly object _lock = new object();

        private readonly bool _verboseLogging;

        private readonly bool _traceLogging;

        private readonly ILogger _baseLogger;

        private readonly StreamWriter _fileStream;

        public string Filename { get; }

        /// <summary>
        /// The base logger is consulted only by IsEnabled; output still goes to the file. If
        /// baseLogger is null, both flags stay false, so only Warning, Error and Critical pass.
        /// </summary>
        public FileLogger(string filename, ILogger baseLogger)
        {
            _baseLogger = baseLogger;
            Filename = filename;
            // GetDirectoryName returns an empty string for a bare name such as "app.log". In that
            // case no directory is created and the file opens relative to the current directory.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(filename)) && !Directory.Exists(Path.GetDirectoryName(filename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            }
            // The writer stays open for the logger's whole lifetime, until Dispose.
            _fileStream = File.AppendText(Filename);
            _fileStream.AutoFlush = true;
        }

        /// <summary>
        /// Logger that appends all output to a file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="verboseLogging"></param>
        /// <param name="traceLogging"></param>
        public FileLogger(string filename, bool verboseLogging, bool traceLogging)
        {
            _verboseLogging = verboseLogging;
            _traceLogging = traceLogging;
            Filename = filename;

            if (!string.IsNullOrEmpty(Path.GetDirectoryName(filename)) && !Directory.Exists(Path.GetDirectoryName(filename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            }
            _fileStream = File.AppendText(Filename);
            _fileStream.AutoFlush = true;
        }

        public IDisposable BeginScopeImpl(object state)
        {
            return new NullScope();
        }

        /// <summary>
        /// Without a base logger, Trace and None follow the trace flag, and Debug and Information
        /// follow the verbose flag. Warning and above are always enabled, as is any level outside
        /// the switch.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            if (_baseLogger != null)
            {
                return _baseLogger.IsEnabled(logLevel);
            }

            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.None:
                    return _traceLogging;
                case LogLevel.Debug:
                case LogLevel.Information:
                    return _verboseLogging;
                case LogLevel.Warning:
                case LogLevel.Error:
                case LogLevel.Critical:
                    return true;
            }
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return new NullScope();
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            try
            {
                if (!IsEnabled(logLevel))
                    return;

                var data = string.Empty;

                if (formatter != null)
                {
                    data = formatter(state, exception);
                }
                else
                {
                    data = string.Format("{0} - {1} - {2}", logLevel.ToString(), eventId.Id, data);
                }

                lock (_lock)
                {
                    // A message over 30000 characters is cut to its first 30000 and followed by a
                    // marker line with the real length. For example, a 45000-character message
                    // writes 30000 characters, then "TRUNCATED - Actual Length 45000".
                    if (data.Length > 30000)
                    {
                        _fileStream.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + data.Substring(0, 30000));
                        _fileStream.WriteLine(string.Format("TRUNCATED - Actual Length {0}", data.Length));
                    }
                    else
                    {
                        _fileStream.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + data);
                    }

                    // Exception details are written inside the same lock, so they stay directly
                    // after their message even when threads log at once.
                    if (exception != null)
                        _fileStream.WriteLine(Utility.MakeErrorDetails(exception));
                }
            }
            catch (Exception)
            {
                // do nothing for now.
            }
        }

        /// <summary>
        /// This overload does no level check and writes the formatted text with no timestamp; a
        /// null formatter writes an empty line.
        /// </summary>
        public void Log(LogLevel logLevel, int eventId, object state, Exception exception,
            Func<object, Exception, string> formatter)
        {
            try
            {
                var data = string.Empty;
                if (formatter != null)
                {
                    data = formatter(state, exception);
                }

                lock (_lock)
                {
                    _fileStream.WriteLine(data);
                }
            }
            catch (Exception)
            {
                // do nothing for now.
            }
        }

        /// <summary>
        /// Close and Dispose are wrapped separately, so a failure in one neither skips the other
        /// nor escapes Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _fileStream?.Close();
            }
            catch (Exception) { }

            try
            {
                _fileStream?.Dispose();
            }
            catch (Exception) { }
        }
    }
}
