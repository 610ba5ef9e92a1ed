/*
 * A report dimension's id with the element ids selected for it.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    public class PigmentReportDimension
    {
        public string Id { get; set; }

        public List<PigmentReportElement> Elements { get; set; }
    }
}
