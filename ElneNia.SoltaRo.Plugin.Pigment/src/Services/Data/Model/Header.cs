/*
 * Pairs a header id with its ordered modalities, as DataResult builds them.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class Header
    {
        public string Id { get; set; }
        public List<PivotColumnModality> OrderedModalities { get; set; }
    }
}
