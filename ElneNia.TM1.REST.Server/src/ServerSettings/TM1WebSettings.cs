namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Settings group available from the stated server version onward, with no end version given.
    /// </summary>
    [SupportedVersionSpan(Start = "11.0.00000.918")]
    public class TM1WebSettings
    {
        #region CTOR
        /// <summary>
        /// Publishing stays off unless it is set; this matches ExcelWebPublishEnabledSetting in
        /// ServerSettingsDefaults.
        /// </summary>
        public TM1WebSettings()
        {
            this.ExcelWebPublishEnabled = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// IBM Cognos TM1 Web Only
        /// When this setting is set to true, the user can take an Excel spreadsheet created in a Perspectives mobile form
        /// and export the Excel file to bookmark in a private list, or to public folder that others can view. In either location,
        /// the Excel file will publish from IBM Cognos TM1 Web.
        /// </summary>
        [DynamicServerSetting]
        public bool ExcelWebPublishEnabled { get; set; }
        #endregion
    }
}
