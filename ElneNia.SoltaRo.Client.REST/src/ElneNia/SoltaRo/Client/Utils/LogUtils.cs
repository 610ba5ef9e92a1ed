using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using System;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogLevel = NLog.LogLevel;

namespace ElneNia.SoltaRo.Client.Utils
{
    public static class LogUtils
    {
        /// <summary>
        /// Returns a standard logger object for logging within the global SoltaRo client assembly.
        /// </summary>
        public static ILogger GlobalLogger { get; set; }

        /// <summary>
        /// Returns a standard logger object for logging within the global SoltaRoClient client library.
        /// </summary>
        /// <returns>An Microsoft.Extensions.Logging.ILogger object that is configured to log to a local file.</returns>
        public static ILogger CreateClientLogger(string logPath = "${baseDir}/Logs/")
        {
            //Add custom log target to instance to allow client to log to specified directory.
            LoggingConfiguration config = new LoggingConfiguration();
            var target = new FileTarget("myTarget")
            {
                FileName = logPath + "SoltaRoClient_" + DateTime.Now.ToString("yyyyMMdd") + ".log"
            };
            target.Layout = "${date} | ${level: uppercase=true} | ${ndlc} | ${message} | ${exception: format=tostring}";
            config.AddTarget(target);
            // Only Info, Warn, Error and Fatal entries are written. Debug is added later by
            // SetLoggerState.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target);
            // This replaces the whole process-wide NLog configuration, including rules set
            // anywhere else.
            LogManager.Configuration = config;

            ILoggerFactory loggerFactory = new Microsoft.Extensions.Logging.LoggerFactory(new[] { new NLogLoggerProvider() });
            return loggerFactory.CreateLogger("");
        }

        /// <summary>
        /// Changes the minimum logging level of all configured rules between debug and info.
        /// </summary>
        /// <param name="enableLogging">True to log debug messages, false to log from info level only.</param>
        public static void SetLoggerState(bool enableLogging)
        {
            // CreateClientLogger must have run first. Without a configuration this is null, and
            // the loop throws.
            LoggingConfiguration config = LogManager.Configuration;
            foreach (var rule in config.LoggingRules)
            {
                // Only the lower bound changes. The upper bound stays at Fatal.
                rule.SetLoggingLevels(enableLogging ? LogLevel.Debug : LogLevel.Info, LogLevel.Fatal);
            }
            // Without this, loggers that already exist keep their old levels until they are next
            // created.
            LogManager.ReconfigExistingLoggers();
        }
    }
}
