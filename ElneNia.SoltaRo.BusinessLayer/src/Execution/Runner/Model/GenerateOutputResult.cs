/*
 * Holds the output files generated for a job together with their bookmark outline. Both lists
 * start empty rather than null.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    using System.Collections.Generic;
    using ElneNia.SoltaRo.BusinessLayer.Execution.Merger.Model;
    using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
    
    internal class GenerateOutputResult
    {
        public List<OutputFile> Files { get; set; } = new List<OutputFile>();
        
        public List<BookmarkOutline> Outline { get; set; } = new List<BookmarkOutline>();
    }
}
