using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Targets;
using ElneNia.Utils.Static.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogLevel = NLog.LogLevel;
using NullLogger = Microsoft.Extensions.Logging.Abstractions.NullLogger;

namespace ElneNia.Utils.Static
{
    public static class LogUtils
    {
        /// <summary>
        /// Shared logger that callers set. It is null until it is assigned.
        /// </summary>
        public static ILogger GlobalLogger { get; set; }

        public static ILogger GetLoggerOrDefault(this ILogger logger)
        {
            return logger ?? NullLogger.Instance;
        }

        public static ILogger<T> GetLoggerOrDefault<T>(this ILogger<T> logger)
        {
            return logger ?? NullLogger<T>.Instance;
        }

        public static ILogger<T> GetTypedLogger<T>(this ILogger logger)
        {
            return new TypedLogger<T>(logger);
        }

        /// <summary>
        /// Replaces the whole NLog configuration for the process with one file target at Info to
        /// Fatal. The date in the file name is fixed when this runs, so the file does not roll over
        /// at midnight.
        /// </summary>
        public static ILogger CreateClientLogger(string logPath = "${baseDir}/Logs/")
        {
            LoggingConfiguration config = new LoggingConfiguration();
            var fileTarget = new FileTarget("myTarget")
            {
                FileName = logPath + "ReportWORQClient_" + DateTime.Now.ToString("yyyyMMdd") + ".log",
                Layout = "${date} | ${level: uppercase=true} | ${ndlc} | ${message} | ${exception: format=tostring}"
            };

            // Set the target in the logging configuration
            config.AddTarget(fileTarget);

            // Set a default logging rule
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);

            // Apply the configuration
            NLog.LogManager.Configuration = config;

            ILoggerFactory loggerFactory = new LoggerFactory();
            loggerFactory.AddProvider(new NLogLoggerProvider());
            // An empty category name is passed when creating the logger.
            return loggerFactory.CreateLogger("");

        }

        /// <summary>
        /// Enabling widens every rule to Debug through Fatal, and disabling limits it to Info
        /// through Fatal. This throws if no NLog configuration is set.
        /// </summary>
        public static void SetLoggerState(bool enableLogging)
        {
            // Iterate logging rules and set debug and trace logging based on enable logging property
            foreach (LoggingRule rule in NLog.LogManager.Configuration.LoggingRules)
            {
                rule.SetLoggingLevels(enableLogging ? LogLevel.Debug : LogLevel.Info, LogLevel.Fatal);
            }

            // Existing loggers cache their levels, so they must be reconfigured for the change to
            // take effect.
            NLog.LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Renders the first file target's path for the current time and returns its folder, with
        /// filename appended if one is given. Returns null when there is no configuration or no
        /// file target.
        /// </summary>
        public static string GetLogDirectory(string filename = null)
        {
            if (LogManager.Configuration == null) return null;

            var fileTarget = LogManager
                .Configuration
                .AllTargets
                .FirstOrDefault(x => x is FileTarget) as FileTarget;

            if (fileTarget != null)
            {
                var logEvent = new LogEventInfo {TimeStamp = DateTime.Now};
                var logFilePath = Path.GetDirectoryName(fileTarget.FileName.Render(logEvent));
                if (string.IsNullOrEmpty(filename) == false)
                {
                    logFilePath = Path.Combine(logFilePath, filename);
                };

                
                return logFilePath;
            }

            return null;
        }

        public static string GetTimestampForFilename(DateTime? date = null)
        {
            // Millisecond precision keeps names made in quick succession apart, and the format
            // avoids ':' which is not allowed in file names.
            return $"{(date ?? DateTime.Now):yyyy-MM-dd_HH-mm-ss-fff}";
        }
    }
}
