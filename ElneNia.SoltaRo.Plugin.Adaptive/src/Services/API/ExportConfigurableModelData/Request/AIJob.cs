/*
 * Paging attributes for the export job. The page number defaults to 1 and the page size to 200, so
 * a request left unchanged asks for page 1 of size 200.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AIJob
    {
        [XmlAttribute("jobNumber")]
        public int JobNumber { get; set; }

        [XmlAttribute("pageNumber")]
        public int PageNumber { get; set; } = 1;

        [XmlAttribute("pageSize")]
        public int PageSize { get; set; } = 200;
    }
}
