namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// Options to be provided when executing requests on cell values and cell status information.
    /// </summary>
    public class CellRequestOptions
    {
        /// <summary>
        /// Whether to use streaming responses when parsing response coming from TM1.  The default is false.
        /// </summary>
        public bool UseStreamingParser { get; set; }

        /// <summary>
        /// Whether to interrogate the cell status information to check if each leafs cell values are able to be written to by the current user.
        /// </summary>
        public bool UpdateableStatus { get; set; }

        /// <summary>
        /// Whether cell status information is provided for the consolidated values' calculation process.
        /// </summary>
        public bool ConsolidatedStatus { get; set; }

        /// <summary>
        /// Whether to provide a string explicitly stating whether cell values are derived using a rule or not.
        /// </summary>
        public bool RuleDerivedStatus { get; set; }
    }
}
