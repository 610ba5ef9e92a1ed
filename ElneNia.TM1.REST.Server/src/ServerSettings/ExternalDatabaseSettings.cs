/*
 * Holds the external data-source options: Oracle error row status, ODBC fetch behaviour, rowset
 * size, library path and timeout, plus two SAP connector flags. The constructor picks AutoDetect
 * for the Oracle option and turns both SAP connectors off. It takes the rowset size and the ODBC
 * timeout from ServerSettingsDefaults.
 */
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class ExternalDatabaseSettings
    {
        public ExternalDatabaseSettings()
        {
            OracleErrorForceRowStatus = OracleErrorForceRowStatus.AutoDetect;
            SQLRowsetSize = ServerSettingsDefaults.SQLRowsetSizeSetting;
            SAPConnectorEnabled = false;
            NewSAPConnectorEnabled = false;
            ODBCTimeoutInSeconds = ServerSettingsDefaults.ODBCTimeoutInSecondsSetting;
        }

        [StaticServerSetting]
        public OracleErrorForceRowStatus OracleErrorForceRowStatus { get; set; }
        /// <summary>
        /// Nullable with no default, so null means no fetch type has been given. The property
        /// shares its name with its enum type.
        /// </summary>
        [DynamicServerSetting]
        public SQLFetchType? SQLFetchType { get; set; }
        [DynamicServerSetting]
        public int SQLRowsetSize { get; set; }
        [StaticServerSetting]
        public string ODBCLibraryPath { get; set; }
        [StaticServerSetting]
        public bool SAPConnectorEnabled { get; set; }
        [StaticServerSetting]
        public bool NewSAPConnectorEnabled { get; set; }
        [DynamicServerSetting]
        public int ODBCTimeoutInSeconds { get; set; }
    }
}
