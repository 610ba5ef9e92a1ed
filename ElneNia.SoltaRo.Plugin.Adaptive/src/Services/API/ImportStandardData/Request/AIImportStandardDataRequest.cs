/*
 * Defines the importStandardData request body under a <call> root together with its import
 * options. Unlike the cube and configurable model requests, this request carries no sheet element,
 * and its options have no importKey or replaceExisting attribute.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportStandardData.Request
{
    /// <summary>
    /// Options written as attributes of &lt;importDataOptions&gt;. Here planOrActuals is a bool,
    /// written as true or false, as in the configurable model import.
    /// </summary>
    public class AIImportDataOptions
    {
        public AIImportDataOptions()
        {
        }

        [XmlAttribute("planOrActuals")]
        public bool PlanOrActuals { get; set; }

        [XmlAttribute("moveBPtr")]
        public bool MoveBPtr { get; set; }

        [XmlAttribute("allowParallel")]
        public bool AllowParallel { get; set; }

        [XmlAttribute("useMappings")]
        public bool UseMappings { get; set; }

        [XmlAttribute("includeContext")]
        public bool IncludeContext { get; set; }
    }

    /// <summary>
    /// The version and row data types come from this namespace's AIVersion and AIRowData.
    /// </summary>
    [XmlRoot("call")]
    public class AIImportStandardDataRequest : AICall
    {
        public AIImportStandardDataRequest() : base("importStandardData")
        {
        }
        [XmlElement("importDataOptions")]
        public AIImportDataOptions ImportDataOptions { get; set; }

        [XmlElement("version")]
        public AIVersion Version { get; set; }

        [XmlElement("rowData")]
        public AIRowData RowData { get; set; }
    }
}
