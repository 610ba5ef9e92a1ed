/*
 * Holds application-wide settings whose defaults come from property initializers. After
 * deserialization, OnDeserializedMethod clamps the thread and retention counts and fills in a
 * host. CreateUrl then builds web app addresses from the host, port and SSL flag.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Settings
{
    using System;
    using System.Runtime.Serialization;
    using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
    using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

    /// <summary>
    /// Limits are enforced only on deserialization; values set in code are not clamped.
    /// </summary>
    public class CommonSettings : ICommonSettings, ISerializableType
    {
        public string SerializedName => "CommonSettings";
        
        public bool EnableOutOfProcessExecution { get; set; }
        
        public int MaxThreads { get; set; } = 4;
        public bool EnableBackupDaily { get; set; } = true;
        public int BackupDaysToKeep { get; set; } = 30;
        public bool EnableRecycleServiceDaily { get; set; }
        public DateTime RecycleServiceTime { get; set; }
        public int DaysToKeep { get; set; } = 30;
        public bool EnableDatabaseCompression { get; set; } = true;
        public bool MaskValues { get; set; }
        
        public bool EnableAuditLogging { get; set; } = true;
        public bool NotificationFailuresOnly { get; set; }
        public string NotificationEmail { get; set; }
        public bool InWizard { get; set; }
        public bool EnableAuditLoggingChangedObjectData { get; set; }
        public int AuditDaysToKeep { get; set; } = 90;
        public bool WebAppSsl { get; set; } 
        public string WebAppHost { get; set; }
        public int WebAppPort { get; set; } 
        
        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // MaxThreads is kept in 0..50, e.g. 80 becomes 50 and -2 becomes 0.
            MaxThreads = Math.Min(50, Math.Max(0, MaxThreads));
            // Both retention counts have a floor of 0 but no ceiling, so -5 becomes 0 and 400
            // stays 400; BackupDaysToKeep is left as read.
            DaysToKeep = Math.Max(0, DaysToKeep);
            AuditDaysToKeep = Math.Max(0, AuditDaysToKeep);
            
            // An empty host falls back to this machine's name, so CreateUrl always has a host
            // after deserialization.
            WebAppHost = string.IsNullOrEmpty(WebAppHost) 
                ? Environment.MachineName 
                : WebAppHost;
        }

        public string CreateUrl(string path)
        {
            return $"{(WebAppSsl ? "https" : "http")}://{WebAppHost}:{WebAppPort}/{path}";
        }
    }
}
