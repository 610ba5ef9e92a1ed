/*
 * Holds one pivot output line: its labels, a numeric value, and aggregator, layer and status
 * metadata.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class PivotLine
    {
        public List<string> Labels { get; set; }
        public double Value { get; set; }
        public object Aggregator { get; set; }
        public string Layer { get; set; }
        public string Status { get; set; }
    }
}
