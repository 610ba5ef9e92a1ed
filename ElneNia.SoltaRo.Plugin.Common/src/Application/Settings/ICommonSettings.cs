/*
 * Service-wide settings, serializable through ISerializableType and read and written as a whole
 * via ISettingsRepositoryService. They cover threading, daily recycle and backup, retention day
 * counts, notifications, audit logging and the web app address.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Settings
{
    public interface ICommonSettings : ISerializableType
    {
        int MaxThreads { get; set; }
        bool EnableOutOfProcessExecution { get; set; }
        bool EnableRecycleServiceDaily { get; set; }
        bool EnableBackupDaily { get; set; }
        /// <summary>
        /// BackupDaysToKeep, DaysToKeep and AuditDaysToKeep are three independent retention counts.
        /// </summary>
        int BackupDaysToKeep { get; set; }
        DateTime RecycleServiceTime { get; set; }
        bool MaskValues { get; set; }
        int DaysToKeep { get; set; }
        bool NotificationFailuresOnly { get; set; }
        String NotificationEmail { get; set; }
        bool EnableDatabaseCompression { get; set; }
        bool InWizard { get; set; }
        bool EnableAuditLogging { get; set; }
        bool EnableAuditLoggingChangedObjectData { get; set; }
        int AuditDaysToKeep { get; set; }
        bool WebAppSsl { get; set; }
        string WebAppHost { get; set; }
        int WebAppPort { get; set; }

        string CreateUrl(string path);
    }
}
