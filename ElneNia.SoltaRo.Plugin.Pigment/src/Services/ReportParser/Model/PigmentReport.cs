/*
 * Wraps an Aspose workbook and builds a PigmentWorksheet for each worksheet that carries Pigment
 * data. The constructor reads the "connections" and "latestPagesSelection" web extension
 * properties once and hands both raw strings to every sheet's factory. Sheets for which the
 * factory returns null are dropped from PigmentSheets.
 */
using Aspose.Cells;
using Aspose.Cells.WebExtensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    public class PigmentReport
    {
        [JsonIgnore]
        public Workbook Workbook { get; }

        public List<PigmentWorksheet> PigmentSheets { get; set; }

        public PigmentReport(Workbook workbook)
        {
            Workbook = workbook;

            string connections = GetWebExtensionProperty("connections");
            string latestPagesSelection = GetWebExtensionProperty("latestPagesSelection");

            PigmentSheets = workbook.Worksheets.Select(x => PigmentWorksheet.CreateInstance(x, connections, latestPagesSelection)).Where(x => x != null).ToList();
        }

        private string GetWebExtensionProperty(string propertyName)
        {
            // Uses the first web extension that has the named property, and returns null when none
            // does.
            WebExtension webExtension = Workbook.Worksheets.WebExtensions.FirstOrDefault(x => x.Properties.Any(e => e.Name == propertyName));
            if (webExtension == null)
            {
                return null;
            }

            return webExtension.Properties[propertyName].Value;
        }
    }
}
