/*
 * Turns log calls and attached items into archive entries and queues them on an
 * IArchiveDatabaseWriter, while also serving as a standard ILogger and as a HAR logger. Each
 * public entry point first filters by level through IsEnabled, builds one or more entry objects
 * and queues them. IsEnabled takes its Trace answer from the writer's TraceLogging flag and its
 * Debug and Information answers from VerboseLogging. FlushLog lets callers wait on the writer.
 * Exceptions raised inside the try blocks while building or queueing entries are caught and
 * discarded rather than passed to the caller.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.FileLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.HarLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.MessageLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Model;
using ElneNia.SoltaRo.BusinessLayer.ObjectManager;
using ElneNia.SoltaRo.BusinessLayer.Objects.Client.AttachmentModel;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.HttpRecorder.Logging;
using ElneNia.HttpRecorder.Repositories.HAR;
using ElneNia.Utils.Static;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase
{
    public class ArchiveLogger : IArchiveLogger, IHarLogger
    {
        private readonly IArchiveDatabaseWriter _loggingService;
        /// <summary>
        /// Base archive path for every entry; message entries receive it unchanged, while item
        /// files may append a sub-path to it.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Passed through to every ArchiveLogFileEntry as its compression flag.
        /// </summary>
        private readonly bool _enableCompression;

        public ArchiveLogger(IArchiveDatabaseWriter loggingService, string path, bool enableCompression)
        {
            _loggingService = loggingService;
            _path = path;
            _enableCompression = enableCompression;
        }

        public void LogItemDebug(string name, object data)
        {
            // Debug items go to the base path and are dropped unless the writer's VerboseLogging
            // flag is on.
            LogItem(LogLevel.Debug, null, name, data);
        }

        public void LogItem(string subPath, string name, object data, bool overwrite = false)
        {
            // LogLevel.None skips the level check, so these items are queued whatever the logging
            // flags are.
            LogItem(LogLevel.None, subPath, name, data, overwrite);
        }

        public async Task FlushLog(int secondsToWait = 20)
        {
            await _loggingService.FlushLog(secondsToWait);
        }

        private void LogItem(LogLevel logLevel, string? subPath, string name, object data, bool overwrite = false)
        {
            // Only explicit levels are filtered; LogLevel.None always gets past this check.
            if ((logLevel != LogLevel.None) && (!IsEnabled(logLevel)))
                return;
            try
            {
                string format = string.Empty;
                byte[]? bytes = null;
                // Strings become UTF-8 bytes tagged "text", and streams are read whole and tagged
                // "file". Anything else is serialized to JSON with the shared known-types settings
                // and tagged with its runtime type name, so an instance of class Foo gets format
                // "Foo". Null data reaches the JSON branch, where data.GetType() throws, so
                // nothing is queued.
                if (data is string sData)
                {
                    bytes = System.Text.Encoding.UTF8.GetBytes(sData);
                    format = "text";
                }
                else if (data is System.IO.Stream dataStream)
                {
                    bytes = dataStream.ToBytes();
                    format = "file";
                }
                else
                {
                    string dataJson = JsonConvert.SerializeObject(data, KnownTypesBinder.JsonSettings);
                    bytes = System.Text.Encoding.UTF8.GetBytes(dataJson);
                    format = data.GetType().Name;
                }

                // Example: _path "runs/42" and subPath "req" give "runs/42/req"; a null _path with
                // subPath "req" gives "/req".
                var archPath = _path ?? "";
                if (!string.IsNullOrEmpty(subPath))
                    archPath = $"{archPath}/{subPath}";

                // The announcing message is queued before the file entry and uses the base path,
                // not archPath.
                _loggingService.QueueEntry(new ArchiveLogMessageEntry(_path, logLevel,
                   $"Attaching File '{name}'", null));

                _loggingService.QueueEntry(new ArchiveLogFileEntry(archPath, logLevel, format,
                    name, bytes, overwrite, _enableCompression));
            }
            catch (Exception e)
            {
                //Supress
            }
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            try
            {
                if (!IsEnabled(logLevel))
                    return;

                var message = formatter(state, exception);
                _loggingService.QueueEntry(new ArchiveLogMessageEntry(_path,
                    logLevel, message, exception));
            }
            catch (Exception e)
            {
                //Supress
            }
        }

        public void LogHarArchive(string loggerName, HttpArchive archive)
        {
            // HAR archives are recorded only when the writer has Trace logging on.
            if (!IsEnabled(LogLevel.Trace))
                return;

            try
            {
                // The message names the URL of the first recorded request; an archive with no
                // entries makes First throw, which the catch absorbs, so neither entry is queued.
                _loggingService.QueueEntry(new ArchiveLogMessageEntry(_path,
                    LogLevel.Trace, $"Attaching HAR Log {loggerName}: " +
                                    $"{archive.Log.Entries.First().Request.Url}", null));
                _loggingService.QueueEntry(new ArchiveLogHarEntry(_path, loggerName, archive));
            }
            catch (Exception e)
            {
                //Supress
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // None, Warning and above, and any unlisted value are always enabled; only Trace,
            // Debug and Information depend on the writer's flags.
            switch (logLevel)
            {
                case LogLevel.None:
                    return true;
                case LogLevel.Trace:
                    return _loggingService.TraceLogging;
                case LogLevel.Debug:
                case LogLevel.Information:
                    return _loggingService.VerboseLogging;

                case LogLevel.Warning:
                case LogLevel.Error:
                case LogLevel.Critical:
                    return true;
                default:
                    return true;
            }
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not tracked: the state is ignored and each call returns a new NullScope.
            return new NullScope();
        }
    }
}
