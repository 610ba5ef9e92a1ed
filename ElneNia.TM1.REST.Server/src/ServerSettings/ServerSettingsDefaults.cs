/*
 * Supplies default values for server settings, grouped by area. Scalars and enums are compile-time
 * constants, so code compiled against them embeds the value itself. TimeSpan and List values are
 * expression-bodied properties that build a new instance on every read, so changes a caller makes
 * to a returned list never reach later reads.
 */
using System;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    public static class ServerSettingsDefaults
    {
        #region Common
        public const IPVersion IPVersionSetting = IPVersion.IPv4;
        /// <summary>
        /// The TimeSpan arguments are days, hours, minutes and seconds, so this is a zero-length
        /// span.
        /// </summary>
        public static TimeSpan NetworkTimeSpanSetting => new TimeSpan(0, 0, 0, 0);
        #endregion

        #region Security
        public const string SecurityPackageNameSetting = "Kerberos";
        public const string ServicePrincipalNameSetting = "SYSTEM";
        public const SecurityMode IntegratedSecurityModeSetting = SecurityMode.Basic;
        public const int MaximumLoginAttemptsSetting = 3;
        #endregion

        #region SSL
        /// <summary>
        /// SSLSettings' constructor assigns these same three values as literals rather than reading
        /// these constants, so editing one side leaves the other unchanged.
        /// </summary>
        public const bool SSLEnabledSetting = true;
        public const FIPSOperationMode FIPSOperationModeSetting = FIPSOperationMode.FIPS140Level1CiphersAndOperation;
        public const bool NIST_SP800_131A_ModeSetting = true;
        #endregion

        #region CAM
        public const bool CAMSSLEnabledSetting = false;
        public const int ServerCAMURIRetryAttemptsSetting = 3;
        /// <summary>
        /// (0, 0, 15, 0) is fifteen minutes.
        /// </summary>
        public static TimeSpan ClientPingCAMPassportSetting => new TimeSpan(0, 0, 15, 0);
        public static TimeSpan HTTPSessionTimeoutSetting => new TimeSpan(0, 0, 20, 0);
        public static TimeSpan PropertiesSyncIntervalSetting => new TimeSpan(0, 0, 0, 0);
        public const bool CreateNewCAMClientsSetting = true;
        #endregion

        #region LDAP
        public const bool LDAPEnabledSetting = false;
        public const int LDAPPortSetting = 389;
        #endregion

        #region User
        public const bool UserServerAccountSetting = true;
        #endregion

        #region External SSL
        public const bool VerifyServerSSLCertSetting = false;
        public const bool SkipSSLCertVerificationSetting = false;
        public const bool SkipSSLCRLVerificationSetting = false;
        #endregion

        #region Misc
        public const string SearchFieldSetting = "cn"; 
        public const bool MessageCompressionSetting = true;
        public const bool ProgressMessageSetting = true;
        public const int ClientVersionPrecisionSetting = 0;
        public const bool UnicodeUpperLowerCaseSetting = true;
        public const bool MaskUserNameInServerToolsSetting = false;				
        public const bool AllowReadOnlyChoreRescheduleSetting = false;
        public const bool DisableSandboxingSetting = false;
        public const bool PerformanceMonitorOnSetting = false;
        public const bool PerfMonActiveSetting = true;
        public const bool EnableSandboxDimensionSetting = false;
        public const int PasswordMinimumLengthSetting = 0;
        #endregion

        #region Audit Log
        public const bool AuditLogEnabledSetting = false;
        /// <summary>
        /// Sixty in the minutes slot normalises to one hour, the same as new TimeSpan(1, 0, 0).
        /// </summary>
        public static TimeSpan AuditLogUpdateIntervalSetting => new TimeSpan(0, 0, 60, 0);
        /// <summary>
        /// 102400 kilobytes is 100 megabytes in 1024-based units, and the query-memory limit below
        /// uses the same figure.
        /// </summary>
        public const int AuditLogMaxFileSizeKilobytesSetting = 102400;
        public const int AuditLogMaxQueryMemoryKilobytesSetting = 102400;
        #endregion

        #region Server Log
        public const bool ServerLogEnabledSetting = false;
        public const int LogReleaseLineCountSetting = 5000;
        #endregion

        #region Event Log
        public const bool EventLogEnabledSetting = false;
        /// <summary>
        /// One second; the thresholds below use different units, with ten minutes for running time
        /// and twenty seconds for waiting time.
        /// </summary>
        public static TimeSpan EventLogScanFrequencySetting => new TimeSpan(0, 0, 0, 1);
        public const int EventLogThresholdForPooledMemoryInMBSetting = 0;
        public const int EventLogThresholdForThreadBlockingNumberSetting = 5;
        public static TimeSpan EventLogThresholdForThreadRunningTimeSetting => new TimeSpan(0, 0, 10, 0);
        public static TimeSpan EventLogThresholdForThreadWaitingTimeSetting => new TimeSpan(0, 0, 0, 20);
        #endregion

        #region Top Log
        public const bool TopLogEnabledSetting = false;
        /// <summary>
        /// Five minutes, or 300 seconds; TopLogSettings copies this into ScanFrequency in its
        /// constructor.
        /// </summary>
        public static TimeSpan TopLogScanFrequencySetting => new TimeSpan(0, 0, 5, 0);
        /// <summary>
        /// TopLogSettings assigns TopScanMode.Threads as a literal rather than reading this
        /// constant.
        /// </summary>
        public const TopScanMode TopLogScanModeSetting = TopScanMode.Threads;
        #endregion

        #region ODBC
        public const OracleErrorForceRowStatus OracleErrorForceRowStatusSetting = OracleErrorForceRowStatus.AutoDetect;
        public const int SQLRowsetSizeSetting = 50;
        public const bool AnySAPConnectorEnabledSetting = false;
        public const int ODBCTimeoutInSecondsSetting = 0;
        #endregion

        #region TM1Web
        /// <summary>
        /// TM1WebSettings' constructor sets ExcelWebPublishEnabled to false directly, not from this
        /// constant.
        /// </summary>
        public const bool ExcelWebPublishEnabledSetting = false;
        #endregion

        #region FileRetry
        public const int FileRetryCountSetting = 5;
        /// <summary>
        /// 2000 milliseconds is two seconds.
        /// </summary>
        public const int FileRetryDelayMillisecondsSetting = 2000;
        /// <summary>
        /// Returns a new one-entry list holding "*" on every read, so adding to or clearing the
        /// result does not alter the default.
        /// </summary>
        public static List<string> FileRetryFileSpecSetting => new List<string> { "*" };
        #endregion
    }
}
