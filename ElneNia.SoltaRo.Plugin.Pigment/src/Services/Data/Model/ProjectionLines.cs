/*
 * Groups a projection's header references with its lines. Both lists are stored by reference, so
 * later changes by the caller show through.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class ProjectionLines
    {
        public List<ProjectionLabels> HeaderReferences { get; set; }
        public List<PivotLine> Lines { get; set; }

        public ProjectionLines(List<ProjectionLabels> headerReferences, List<PivotLine> lines)
        {
            HeaderReferences = headerReferences;
            Lines = lines;
        }
    }
}
