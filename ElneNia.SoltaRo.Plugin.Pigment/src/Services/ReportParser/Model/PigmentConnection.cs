using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    /// <summary>
    /// One entry of the "connections" web extension property, deserialized from JSON; the
    /// lower-case names must match the JSON keys.
    /// </summary>
    public class PigmentConnection
    {
        /// <summary>
        /// Organization ID - this is the redacted GUID.
        /// e.g. "00000000-0000-0000-0000-000000000001"
        /// </summary>
        public string organizationId { get; set; }

        /// <summary>
        /// Application server ID - this is the GUID.
        /// e.g. "00000000-0000-0000-0000-000000000002"
        /// </summary>
        public string applicationId { get; set; }

        /// <summary>
        /// Block ID is the top level object in the pigment project hierarchy.
        /// e.g. "8f17f2c5-5d39-4830-bb1a-8cde2e9f2e40"
        /// </summary>
        public string blockId { get; set; }

        /// <summary>
        /// Block Type is the top level object type.
        /// e.g. "View"
        /// </summary>
        public string blockType { get; set; }

        /// <summary>
        /// View ID is what we use to connect to most API endpoints.
        /// e.g. "8f17f2c5-5d39-4830-bb1a-8cde2e9f2e40"
        /// </summary>
        public string viewId { get; set; }

        /// <summary>
        /// Worksheet ID is the unique identifier of the Aspose Workbook.
        /// e.g. "xl/worksheets/sheet2.xml"
        /// </summary>
        public string workSheetId { get; set; }

        /// <summary>
        /// The connected cell for this report.
        /// e.g. "B3"
        /// </summary>
        public string topLeftCellAddress { get; set; }
        
    }
}
