namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// A place to put static program contants.
    /// </summary>
    internal class GeneralConstants
    {
        /// <summary>
        /// ID used to identify logs from this module.
        /// </summary>
        internal const string DefaultLoggerId = "ElneNia.TM1.REST.AdminHost";

        /// <summary>
        /// ID used to identify logs from the HttpClient.
        /// </summary>
        internal const string HttpClientLoggerId = "ElneNia.FrameWORQ.REST.HttpClient";

        /// <summary>
        /// The default base url path from the admin server.
        /// </summary>
        internal const string AdminServerBasePath = "/api/v1/";
    }
}
