/*
 * Models the administration part of a server configuration: scalar options tagged with static,
 * dynamic or required marker attributes, plus nested client, log, Java, external database, web and
 * file-retry sections. The constructor sets the boolean defaults and creates each nested section,
 * so those start non-null. The string options, the StartupChores list and the nullable
 * RunningInBackground flag are left null until they are assigned.
 */
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class AdministrationSettings
    {
        public AdministrationSettings()
        {
            UnicodeUpperLowerCase = true;
            MaskUserNameInServerTools = false;
            AllowReadOnlyChoreReschedule = false;

            DisableSandboxing = false;

            // The two performance-monitor flags start with opposite defaults: PerformanceMonitorOn
            // is false and PerfMonActive is true.
            PerformanceMonitorOn = false;
            PerfMonActive = true;
            EnableSandboxDimension = false;

            Clients = new ClientSettings();
            AuditLog = new AuditLogSettings();
            DebugLog = new DebugLogSettings();
            ServerLog = new ServerLogSettings();
            EventLog = new EventLogSettings();
            TopLog = new TopLogSettings();
            Java = new JavaSettings();
            ExternalDatabase = new ExternalDatabaseSettings();
            TM1Web = new TM1WebSettings();
            FileRetry = new FileRetrySettings();
        }

        [StaticServerSetting]
        public string ServerName { get; set; }

        [StaticServerSetting]
        public string AdminHost { get; set; }

        [StaticServerSetting]
        public string Language { get; set; }

        /// <summary>
        /// This is the only option in this class marked required as well as static. ServerName,
        /// AdminHost and Language carry only the static marker.
        /// </summary>
        [StaticServerSetting, RequiredServerSetting]
        public string DataBaseDirectory { get; set; }

        [StaticServerSetting]
        public bool UnicodeUpperLowerCase { get; set; }

        [StaticServerSetting]
        public bool MaskUserNameInServerTools { get; set; }

        [StaticServerSetting]
        public bool AllowReadOnlyChoreReschedule { get; set; }

        [DynamicServerSetting]
        public bool DisableSandboxing { get; set; }

        /// <summary>
        /// Nullable, and the constructor never sets it, so null stays distinct from an explicit
        /// true or false.
        /// </summary>
        [StaticServerSetting]
        public bool? RunningInBackground { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it is null until assigned and callers must
        /// check it before enumerating.
        /// </summary>
        [StaticServerSetting]
        public List<string> StartupChores { get; set; }

        [DynamicServerSetting]
        public bool PerformanceMonitorOn { get; set; }
        [DynamicServerSetting]
        public bool PerfMonActive { get; set; }
        [DynamicServerSetting]
        public bool EnableSandboxDimension { get; set; }

        // Administration sections
        public ClientSettings Clients { get; set; }
        public AuditLogSettings AuditLog { get; set; }
        public DebugLogSettings DebugLog { get; set; }
        public ServerLogSettings ServerLog { get; set; }
        public EventLogSettings EventLog { get; set; }
        public TopLogSettings TopLog { get; set; }
        public JavaSettings Java { get; set; }
        public ExternalDatabaseSettings ExternalDatabase { get; set; }
        public TM1WebSettings TM1Web { get; set; }
        public FileRetrySettings FileRetry { get; set; }

        // Misc items
        [DynamicServerSetting]
        public string DownTime { get; set; }
    }
}
