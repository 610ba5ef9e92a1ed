/*
 * Pairs a pivot field ID with its labels and an integer index.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ProjectionLabels
    {
        public string PivotFieldId { get; set; }
        public List<string> Labels { get; set; }
        public int Index { get; set; }
    }
}
