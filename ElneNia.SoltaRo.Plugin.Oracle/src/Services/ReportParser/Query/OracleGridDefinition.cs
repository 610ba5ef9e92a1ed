namespace ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query
{
    /// <summary>
    /// Pov, Columns and Rows are never null by default, so callers can add entries without creating
    /// the lists first.
    /// </summary>
    public class OracleGridDefinition
    {
        public OracleGridAxisEntry Pov { get; set; } = new OracleGridAxisEntry();

        public List<OracleGridAxisEntry> Columns { get; set; } = new List<OracleGridAxisEntry>();

        public List<OracleGridAxisEntry> Rows { get; set; } = new List<OracleGridAxisEntry>();

        /// <summary>
        /// Further restrict member combinations based on the existence of data in the column axis
        /// </summary>
        public bool SuppressMissingBlocks { get; set; }
    }
}
