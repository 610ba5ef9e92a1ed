using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    /// <summary>
    /// Queued writer: call BeginLogConsumer before QueueEntry, and end with EndLogConsumer or
    /// FlushLog so queued entries are written.
    /// </summary>
    public interface IArchiveDatabaseWriter : IArchiveDatabaseFile
    {
        bool VerboseLogging { get; set; }
        
        bool TraceLogging { get; set; }
        
        bool EnableCompression { get; set; }

        /// <summary>
        /// Start Consuming from Database Writer Queue
        /// </summary>
        void BeginLogConsumer();

        /// <summary>
        /// Tell Consumer that we are done
        /// </summary>
        Task EndLogConsumer();

        /// <summary>
        /// Queue a Log Entry
        /// </summary>
        /// <param name="jobLogEntry"></param>
        void QueueEntry(IArchiveLogEntry jobLogEntry);

        /// <summary>
        /// Create an archive logger for this database
        /// </summary>
        /// <param name="pathparts"></param>
        /// <returns></returns>
        IArchiveLogger GetLogger(params string[] pathparts);
        
        /// <summary>
        /// Wait for Flush
        /// </summary>
        Task FlushLog(int secondsToWait = 20);
    }
}
