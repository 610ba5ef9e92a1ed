/*
 * Writes archive log entries to a per-session SQLite file through one background consumer and
 * reads them back over short-lived connections. BeginLogConsumer opens the connection kept in
 * _sqlConnection and creates a table for every concrete IArchiveLogEntry class in this assembly.
 * It then starts a task that drains the queue QueueEntry fills, in transactions of up to 100 rows.
 * EndLogConsumer closes the queue, waits for the backlog, then commits, closes and clears pools.
 * The Get* readers and UpdateFile each open their own connection, and GetLogDetails has a
 * throwaway instance of the entry type run its own query.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.FileLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.FormFiles.Extensions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Toolkit;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Utils.Translation;
using ElneNia.Utils.Static;
using System.Collections.Concurrent;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.FileLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.HarLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.MessageLogging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using System.Data;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase
{
    public class SqlLiteDatabaseReaderWriter : IArchiveDatabaseReader, IArchiveDatabaseWriter
    {
        private readonly IDisposableSessionFolder _disposableSessionFolder;
        private readonly ILogger _logger;
        /// <summary>
        /// Producer/consumer buffer: QueueEntry adds from any thread, and the single consumer task
        /// takes entries in FIFO order through GetConsumingEnumerable.
        /// </summary>
        private readonly BlockingCollection<IArchiveLogEntry> _messageQueue;
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// _jobLogEntryTypes holds every discovered entry class, and _initializedTypes only those
        /// whose table was created; the consumer skips messages of any other type.
        /// </summary>
        private readonly List<Type> _jobLogEntryTypes = new();
        private readonly List<Type> _initializedTypes = new();

        /// <summary>
        /// Set by BeginLogConsumer and cleared when the consumer loop ends or EndLogConsumer
        /// finishes; IsReadAvailable, FlushLog and EndLogConsumer all test it.
        /// </summary>
        private Task? _consumerTask;

        /// <summary>
        /// Connection held by the consumer for the whole logging session; the read methods open
        /// their own instead.
        /// </summary>
        private SqliteConnection? _sqlConnection;

        public string DatabaseFile { get; }

        public bool VerboseLogging { get; set; }
        public bool TraceLogging { get; set; }
        public bool EnableCompression { get; set; }
        /// <summary>
        /// When true, the consumer groups inserts in explicit BEGIN/END transactions on
        /// _sqlConnection.
        /// </summary>
        public bool EnableTransactionBatching { get; private set; } = true;

        public bool IsReadAvailable => _consumerTask == null;

        public SqlLiteDatabaseReaderWriter(string filename, IDisposableSessionFolder disposableSessionFolder, ILogger logger)
        {
            _disposableSessionFolder = disposableSessionFolder;
            _logger = logger;

            // The database sits in the session folder as the given name plus '.db'.
            DatabaseFile = _disposableSessionFolder.GetFullFilePath(filename + ".db");
            _messageQueue = new BlockingCollection<IArchiveLogEntry>(new ConcurrentQueue<IArchiveLogEntry>());
            _cancellationTokenSource = new CancellationTokenSource();

            _jobLogEntryTypes.AddRange(GetRegisteredIJobLogEntryTypes());
        }

        private SqliteConnection GetConnection()
        {
            // https://stackoverflow.com/questions/68883501/is-it-pooling-or-connection-pool-in-sqlite-connection
            // Pooling=False is interfering with connection release during the dispose - specifically, another process is attempting use the database and GETTING LOCKED
            return new SqliteConnection($"Pooling=False;Data Source=\"{DatabaseFile}\"");
        }

        /// <summary>
        /// Table creation runs on the caller's thread before the task starts. Each discovered type
        /// needs a public parameterless constructor for Activator.CreateInstance to build it here.
        /// </summary>
        public void BeginLogConsumer()
        {
            _sqlConnection = GetConnection();
            _sqlConnection.Open();

            // Make sure tables exist
            foreach (var type in _jobLogEntryTypes)
            {
                if (Activator.CreateInstance(type) is IArchiveLogEntry serializable)
                {
                    serializable.CreateTable(_sqlConnection!);
                    _initializedTypes.Add(serializable.GetType());
                }
            }

            // One transaction opens up front and is committed and reopened after every 100 counted
            // inserts. For example, 250 messages produce commits after the 100th and the 200th,
            // and the last 50 are committed by EndLogConsumer's END.
            _consumerTask = new Task(() =>
            {
                try
                {
                    var msgCtr = 0;
                    if (EnableTransactionBatching)
                        _sqlConnection!.ExecuteStatementNoError("BEGIN");
                    foreach (var message in _messageQueue.GetConsumingEnumerable(_cancellationTokenSource.Token))
                    {
                        try
                        {
                            // Entries of a type that got no table are skipped and do not count
                            // toward the 100.
                            if (!_initializedTypes.Contains(message.GetType()))
                                continue;

                            msgCtr++;
                            // An entry that refuses transactions first commits the open batch. It
                            // is then inserted on its own in autocommit mode, and a new batch
                            // opens; the counter restarts at 0 without counting this entry.
                            if (EnableTransactionBatching && !message.AllowTransaction)
                            {
                                msgCtr = 0;
                                _sqlConnection!.ExecuteStatementNoError("END");
                                message.InsertTable(_sqlConnection!);
                                _sqlConnection!.ExecuteStatementNoError("BEGIN");
                            }
                            else
                            {
                                message.InsertTable(_sqlConnection!);
                            }

                            if (msgCtr >= 100) // Flush records every 100
                            {
                                msgCtr = 0;
                                if (EnableTransactionBatching)
                                {
                                    _sqlConnection!.ExecuteStatementNoError("END");
                                    _sqlConnection!.ExecuteStatementNoError("BEGIN");
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Clearing the field tells FlushLog, EndLogConsumer and IsReadAvailable that the
                // consumer has stopped. The loop exits when the queue is completed and empty, or
                // through the outer catch when the token is cancelled.
                _consumerTask = null;

                return;
            }, _cancellationTokenSource.Token);
            _consumerTask.Start();
        }

        /// <summary>
        /// Polls once a second for up to secondsToWait seconds and returns without error on
        /// timeout. _consumerTask stays set while the consumer is running, so before EndLogConsumer
        /// the wait usually runs its full length.
        /// </summary>
        public async Task FlushLog(int secondsToWait = 20)
        {
            var ctr = secondsToWait;
            while (ctr > 0 && (_consumerTask != null || _messageQueue.Any()))
            {
                ctr--;
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// CompleteAdding makes QueueEntry ignore new entries and lets the consumer loop finish
        /// once the queue drains.
        /// </summary>
        public async Task EndLogConsumer()
        {
            try
            {
                _messageQueue.CompleteAdding();

                var messagesRemainingAtStart = _messageQueue.Count;
                // Waits 5 seconds, then grants up to 6 extra 20-second windows, 125 seconds in
                // all, as long as each window removed at least a fifth of its starting backlog.
                // For example, with 1000 queued and 800 left after 5 seconds, 200 >= 200 extends
                // the wait and 800 becomes the new baseline. Integer division makes the threshold
                // 0 below 5 entries, so a small backlog always extends.
                var outerRetry = 6;
                var ctr = 5;
                while (ctr > 0 && (_consumerTask != null || _messageQueue.Any()))
                {
                    ctr--;
                    await Task.Delay(1000);

                    if(ctr == 0)
                    {
                        if (outerRetry > 0 && messagesRemainingAtStart - _messageQueue.Count >= (messagesRemainingAtStart / 5))
                        {
                            ctr = 20;
                            outerRetry--;
                            messagesRemainingAtStart = _messageQueue.Count;
                        }
                    }
                }
                
                // Cancellation stops a consumer that is still waiting; entries left after that are
                // reported in the log, not written.
                _cancellationTokenSource.Cancel();
                if(_messageQueue.Count > 0)
                {
                    _logger?.LogError(new Exception($"Log consumer closed with {_messageQueue.Count} messages remaining. outerRetry={outerRetry} ctr={ctr}"), 
                        "Failed to EndLogConsumer properly");
                }

                // END commits the batch the consumer left open before the shared connection is
                // closed and disposed.
                if (EnableTransactionBatching)
                    _sqlConnection!.ExecuteStatementNoError("END");
                _sqlConnection!.Close();
                _sqlConnection!.SafeDispose();
                _sqlConnection = null;

                _consumerTask = null;
                SqliteConnection.ClearAllPools();
            }
            catch (Exception e)
            {
                _logger?.LogError(e, "Failed to EndLogConsumer");
            }
        }

        /// <summary>
        /// Entries arriving after EndLogConsumer has started are ignored. Entries queued before
        /// BeginLogConsumer wait in the queue and are written once the consumer runs.
        /// </summary>
        public void QueueEntry(IArchiveLogEntry jobLogEntry)
        {
            if (_messageQueue.IsAddingCompleted)
                return;

            _messageQueue.Add(jobLogEntry);
        }

        /// <summary>
        /// Slashes inside each part become underscores before the parts are joined with '/', so one
        /// part cannot add path levels; ('job', 'a/b') gives 'job/a_b'. Null pathparts gives an
        /// empty path.
        /// </summary>
        public IArchiveLogger GetLogger(params string[] pathparts)
        {
            var path = pathparts?.Select(x => x.Replace("/", "_")).ToDelimitedList("/");
            return new ArchiveLogger(this, path ?? string.Empty, EnableCompression);
        }

        public T? GetFile<T>(string path, string filename) where T : class
        {
            // Returns null when no entry matches; more than one match throws from GetFileEntry.
            var entry = GetFileEntry(path, filename);
            return entry?.GetContent<T>();
        }

        /// <summary>
        /// An existing entry is changed through its SetContent. Otherwise the item is serialised to
        /// UTF-8 JSON with KnownTypesBinder settings, named after its runtime type, and inserted
        /// directly rather than through the queue.
        /// </summary>
        public void UpdateFile<T>(string path, string filename, T item)
        {
            var entry = GetFileEntry(path, filename);
            if(entry != null)
            {
                entry.SetContent<T>(item);
                return;
            }
            
            var json = JsonConvert.SerializeObject(item, KnownTypesBinder.JsonSettings);
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            entry = new ArchiveLogFileEntry(path, LogLevel.None, item.GetType().Name, filename, bytes, true );

            // Uses its own connection rather than _sqlConnection, and closes it in finally.
            using var sqliteConnection = GetConnection();
            try
            {
                sqliteConnection.Open();
                entry.InsertTable(sqliteConnection);
            }
            finally
            {
                sqliteConnection.Close();
            }
        }

        /// <summary>
        /// Lookup for exactly one entry: no match returns null, and two or more throw.
        /// </summary>
        public IArchiveLogFileEntry? GetFileEntry(string path, string filename)
        {
            var match = GetFileEntries(path, filename).ToList();
            if (match.Count > 1)
                throw new Exception($"Ambiguous result to locating '{filename}' in path '{path}'");

            return match.FirstOrDefault();
        }

        /// <summary>
        /// With includeDescendants and a non-empty path, every row is read and then filtered by
        /// character prefix, so 'job/a' selects 'job/a' and 'job/a/x' and also 'job/ab'. Otherwise
        /// the path is matched exactly in SQL, and null means all rows.
        /// </summary>
        public List<IArchiveLogFileEntry> GetFileEntries(string? path = null, string? name = null, bool includeDescendants = false)
        {
            using var sqliteConnection = GetConnection();
            try
            {
                sqliteConnection.Open();

                if (includeDescendants && !string.IsNullOrEmpty(path))
                {
                    return GetLogDetails<ArchiveLogFileEntry>(sqliteConnection, null, name).Where(x => x.Path.StartsWith(path)).OfType<IArchiveLogFileEntry>().ToList();
                }

                return GetLogDetails<ArchiveLogFileEntry>(sqliteConnection, path, name).OfType<IArchiveLogFileEntry>().ToList();
            }
            finally { sqliteConnection.Close(); }

            
        }

        /// <summary>
        /// Same path and descendant rules as GetFileEntries, applied to log message rows.
        /// </summary>
        public List<IArchiveLogMessageEntry> GetMessageEntries(string? path = null, string? name = null, bool includeDescendants = false)
        {
            using var sqliteConnection = GetConnection();
            try
            {
                sqliteConnection.Open();

                if (includeDescendants && !string.IsNullOrEmpty(path))
                {
                    return GetLogDetails<ArchiveLogMessageEntry>(sqliteConnection, null, name).Where(x => x.Path.StartsWith(path)).OfType<IArchiveLogMessageEntry>().ToList();
                }

                return GetLogDetails<ArchiveLogMessageEntry>(sqliteConnection, path, name).OfType<IArchiveLogMessageEntry>().ToList();
            }
            finally { sqliteConnection.Close(); }


        }

        public List<IArchiveLogHarEntry> GetHarEntries(string? path = null, string? name = null)
        {
            using var sqliteConnection = GetConnection();
            try
            {
                sqliteConnection.Open();
                return GetLogDetails<ArchiveLogHarEntry>(sqliteConnection, path, name).OfType<IArchiveLogHarEntry>().ToList();
            }
            finally { sqliteConnection.Close(); }
        }

        /// <summary>
        /// A throwaway instance built with the parameterless constructor runs the type's own query.
        /// Each result then gets this database's file path.
        /// </summary>
        private List<T> GetLogDetails<T>(SqliteConnection sqliteConnection, string? path, string? name) where T : class, IArchiveLogEntry
        {
            if (Activator.CreateInstance(typeof(T)) is not IArchiveLogEntry serializable)
                return new List<T>();

            var items = serializable.GetDetails(sqliteConnection, path, name).Cast<T>().ToList();
            items.ForEach(x =>
            {
                x.DatabaseFile = DatabaseFile;
            });

            return items;
        }

        /// <summary>
        /// Scans the assembly of the running class for concrete classes assignable to
        /// IArchiveLogEntry; this list decides which tables BeginLogConsumer creates.
        /// </summary>
        private List<Type> GetRegisteredIJobLogEntryTypes()
        {
            var iSerializableType = typeof(IArchiveLogEntry);
            
            return GetType().Assembly
                .GetLoadableTypes()
                .Where(x => iSerializableType.IsAssignableFrom(x) && x.IsClass && !x.IsAbstract).ToList();
        }

        /// <summary>
        /// Throws while _consumerTask is set, that is, from BeginLogConsumer until the consumer
        /// ends.
        /// </summary>
        private void CheckForTransactionMode()
        {
            if (!IsReadAvailable)
                throw new Exception("Database is in transaction mode, random access is not permitted");
        }

        /// <summary>
        /// No END is issued here; the open batch is committed only by EndLogConsumer.
        /// </summary>
        public void Dispose()
        {
            _messageQueue.SafeDispose();
            _cancellationTokenSource.SafeDispose();
            _consumerTask.SafeDispose();
            _sqlConnection.SafeDispose();
            _disposableSessionFolder?.SafeDispose();
        }
    }
}
