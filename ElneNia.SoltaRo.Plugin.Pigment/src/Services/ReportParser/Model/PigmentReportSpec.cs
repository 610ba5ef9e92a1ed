/*
 * Per-sheet settings gathered by PigmentWorksheet.CreateInstance: sheet, metric and view ids, the
 * matching connection, dimensions in order, and scenarios.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    public class PigmentReportSpec
    {
        public string SheetId { get; set; }

        public string MetricId { get; set; }

        public string ViewId { get; set; }

        public PigmentConnection Connection { get; set; }

        public List<PigmentReportDimension> Dimensions { get; set; }

        public List<PigmentReportScenario> Scenarios { get; set; }
    }
}
