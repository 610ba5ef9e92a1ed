using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    /// <summary>
    /// One entry of the sheet's "scenarios" array, read from its "kind" and "modalityId" fields.
    /// </summary>
    public class PigmentReportScenario
    {
        /// <summary>
        /// Unknown content. Standard value from Sample reports is "Scenario".
        /// </summary>
        public string Kind { get; set; }

        /// <summary>
        /// Root Modality Id - e.g. "3a41e017-c602-43ab-9ad6-1ff94e743098"
        /// </summary>
        public string Modality { get; set; }
    }
}
