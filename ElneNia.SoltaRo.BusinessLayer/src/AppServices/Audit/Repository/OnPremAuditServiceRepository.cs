/*
 * Keeps an on-premises audit log as daily files in an AuditLog folder under the repository path,
 * and reads them back one JSON object per line as AuditLogEntry objects. Initialize builds or
 * drops the Serilog logger. It runs at construction and again whenever the settings service raises
 * OnSettingsChanged, so audit writes follow the EnableAuditLogging setting without a restart. The
 * write methods and the two property-push helpers do nothing while auditing is off, but listing,
 * reading and retention work on the folder regardless. Dispose only detaches the settings handler.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository
{
    [ExcludeFromCodeCoverage]
    public class OnPremAuditServiceRepository : IAuditServiceRepository, IDisposable
    {
        /// <summary>
        /// Every event from the audit logger is stamped with this SourceContext, and both sinks
        /// include only events whose source matches it.
        /// </summary>
        private const string LogSource = "ElneNia.SoltaRo.BusinessLayer.AppServices.Audit";

        private readonly IRepoPathService _repoPathService;
        private readonly ISettingsRepositoryService _settingsRepositoryService;
        private readonly ILogger<IAuditServiceRepository>? _logger;

        private Serilog.ILogger? _serilogAuditLogger;
        /// <summary>
        /// Latest settings snapshot; it is replaced on every settings change and read by
        /// IsLoggingEnabled.
        /// </summary>
        private ICommonSettings _settings;

        /// <summary>
        /// The last state Initialize acted on; because it starts false, a setting that is disabled
        /// at construction needs no setup.
        /// </summary>
        private bool _loggingWasEnabled = false;

        /// <summary>
        /// Whether auditing is enabled based on the current settings state
        /// </summary>
        public bool IsLoggingEnabled => _settings.EnableAuditLogging;

        public OnPremAuditServiceRepository(
            IRepoPathService repoPathService,
            ISettingsRepositoryService settingsRepositoryService,
            ILogger<IAuditServiceRepository>? logger)
        {
            _logger = logger?.GetLoggerOrDefault<IAuditServiceRepository>();
            _repoPathService = repoPathService;
            _settingsRepositoryService = settingsRepositoryService;
            _settingsRepositoryService.OnSettingsChanged += OnSettingsChanged;
            // Settings must be loaded before Initialize runs, since IsLoggingEnabled reads
            // _settings.
            _settings = _settingsRepositoryService.GetSettings();
            _logger.LogConstruction(this);
            this.Initialize();
        }

        private void OnSettingsChanged()
        {
            // Errors from reloading settings or rebuilding the logger are logged here rather than
            // raised into the settings service's event.
            try
            {
                _settings = _settingsRepositoryService.GetSettings();
                this.Initialize();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Failed to reinitialize {nameof(IAuditServiceRepository)}");
            }
        }

        private void Initialize()
        {
            // The logger is rebuilt only when the flag turns on or off; repeated change events
            // with the same flag keep the current logger.
            if (IsLoggingEnabled == _loggingWasEnabled)
                return;

            _loggingWasEnabled = IsLoggingEnabled;


            if (IsLoggingEnabled)
            {
                var logDir = GetAuditLogFolder();
                // With daily rolling, Serilog inserts the date before the extension, giving one
                // file per day named like AuditLog-yyyyMMdd.txt.
                string logFile = Path.Combine(logDir, @"AuditLog-.txt");

                Directory.CreateDirectory(logDir);

                var includeOnlyFilter = Matching.FromSource(LogSource);

                // Two sub-loggers share one source filter: one writes readable lines to the
                // console and the other writes formatted records to the daily file. The file sink
                // keeps at most 31 files, caps each at 1 GiB without rolling on size, and opens
                // files shared. ForContext stamps LogSource on every event, which is what lets
                // events through both filters.
                _serilogAuditLogger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.Logger(writeTo => writeTo
                        .Filter.ByIncludingOnly(includeOnlyFilter)
                        .WriteTo.Console(
                            restrictedToMinimumLevel: LogEventLevel.Verbose,
                            outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                        )
                    )
                    .WriteTo.Logger(writeTo => writeTo
                            .Filter.ByIncludingOnly(includeOnlyFilter)
                            .WriteTo.File(
                                formatter: new AuditLogFileFormatter(new JsonValueFormatter(null)),
                                path: logFile,
                                restrictedToMinimumLevel: LogEventLevel.Verbose,
                                retainedFileCountLimit: 31,               // Max number of files to keep
                                // The maximum number of bytes to write to a log file
                                fileSizeLimitBytes: 1024 * 1024 * 1024,
                                // Enables the file to be opened in other programs.
                                shared: true,
                                hooks: null,
                                rollOnFileSizeLimit: false,
                                rollingInterval: RollingInterval.Day,
                                buffered: false,
                                encoding: null,
                                flushToDiskInterval: null
                            ))
                    .Enrich.FromLogContext()
                    .Enrich.WithThreadId()
                    .CreateLogger()
                    .ForContext("SourceContext", LogSource);
            }
            else
                _serilogAuditLogger = null;
        }

        private string GetAuditLogFolder()
        {
            // Writing, listing, reading and retention all derive the folder here, so they agree on
            // its location.
            return Path.Combine(this._repoPathService.GetRepoPath(), "AuditLog");
        }

        public void EnforceRetention()
        {
            _logger?.LogCall(this);
            var folder = this.GetAuditLogFolder();
            // The day count is read fresh from the settings service rather than from _settings;
            // zero or less turns retention off.
            var backupMaxAgeInDays = _settingsRepositoryService.GetSettings().AuditDaysToKeep;
            if (backupMaxAgeInDays <= 0)
                return;

            // The cutoff is midnight today minus the day count: with 7, files created before
            // midnight seven days ago are deleted.
            var today = DateTime.Today.AddDays(Math.Max(backupMaxAgeInDays, 1) * -1);
            // Directory.GetFiles throws if the folder is missing, and this class creates it only
            // when auditing is switched on.
            foreach (var file in System.IO.Directory.GetFiles(folder))
            {
                try
                {
                    var fi = new System.IO.FileInfo(file);
                    // Age is judged by creation time; a failure on one file is logged without
                    // stopping the loop.
                    if (fi.CreationTime < today)
                        fi.Delete();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, $"Failed to delete backup file '{file}'");
                }
            }
        }

        public List<string> GetAuditFiles()
        {
            var directory = new DirectoryInfo(this.GetAuditLogFolder());
            // Newest first by last write time; only file names are returned, which is the form
            // GetLogEntries takes.
            return directory.GetFiles()
                .OrderByDescending(x => x.LastWriteTime)
                .Select(x => x.Name)
                .ToList();
        }

        public List<AuditLogEntry> GetLogEntries(string auditFile)
        {
            // auditFile is combined with the folder and normalised, then rejected if the result
            // lies outside it. For example, "../x" yields a relative path starting with "..", and
            // a rooted name on another drive yields a rooted relative path.
            var folder = Path.GetFullPath(GetAuditLogFolder());
            var filePath = Path.GetFullPath(Path.Combine(folder, auditFile));
            var relativePath = Path.GetRelativePath(folder, filePath);
            if (relativePath == ".."
                || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
                || relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar)
                || Path.IsPathRooted(relativePath))
                throw new ArgumentException($"Audit file '{auditFile}' is not located in the audit log folder", nameof(auditFile));

            // ReadWrite sharing lets the file be opened while the Serilog file sink still holds
            // the current day's file open.
            using var stream = File.Open(filePath,
                FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Each line becomes one entry; a line that is not a JSON object makes JObject.Parse
            // throw out of this method.
            return stream.ReadAllLines().Select(CreateLogEntry).ToList();
        }

        private AuditLogEntry CreateLogEntry(string line)
        {
            // Missing keys give null sections and a default timestamp rather than errors; "@m" is
            // stored as Type and "Trace" fills TraceMessages.
            var dto = JObject.Parse(line);

            return new AuditLogEntry
            {
                Timestamp = dto["@t"]?.ToObject<DateTime>() ?? default,
                Type = dto["@m"]?.ToString(),
                Message = dto["Message"]?.ToString(),
                Environment = dto["Environment"]?.ToObject<EnvironmentContextDto>(),
                User = dto["User"]?.ToObject<UserContextDto>(),
                ObjectContext = dto["ObjectContext"]?.ToObject<ObjectContextDto>(),
                TraceMessages = dto["Trace"]?.ToObject<List<AuditTraceMessageDto>>()
            };
        }

        public void Information(string message)
        {
            // Writes are dropped while auditing is off; the null-conditional call also covers a
            // logger that has not been built.
            if (!IsLoggingEnabled)
                return;

            _serilogAuditLogger?.Information(message);
        }

        public void Warning(string message)
        {
            if (!IsLoggingEnabled)
                return;

            _serilogAuditLogger?.Warning(message);
        }

        public void Error(Exception exception, string message)
        {
            if (!IsLoggingEnabled)
                return;

            _serilogAuditLogger?.Error(exception, message);
        }

        public IDisposable? PushObjectData(string name, object value)
        {
            if (!IsLoggingEnabled)
                return null;

            // Changed-object data is pushed as null unless EnableAuditLoggingChangedObjectData is
            // on, so the property exists but carries no content. The true argument asks Serilog to
            // destructure the value, and disposing the result removes the property from the log
            // context.
            return Serilog.Context.LogContext.PushProperty(name, _settings.EnableAuditLoggingChangedObjectData? value : null, true);
        }

        public IDisposable? PushProperty(string name, object value)
        {
            // Returns null while auditing is off; a using statement accepts a null resource.
            if (!IsLoggingEnabled)
                return null;

            return Serilog.Context.LogContext.PushProperty(name, value, true);
        }

        public void Dispose()
        {
            _settingsRepositoryService.OnSettingsChanged -= OnSettingsChanged;
        }
    }
}
