/*
 * Options for the cube import, written as attributes of <importDataOptions>.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request
{
    public class AIImportDataOptions
    {
        public AIImportDataOptions()
        {
        }

        /// <summary>
        /// This is a string, so any text may be set, and the attribute is left out when the value
        /// is null.
        /// </summary>
        [XmlAttribute("planOrActuals")]
        public string PlanOrActuals { get; set; }

        [XmlAttribute("moveBPtr")]
        public bool MoveBPtr { get; set; }

        [XmlAttribute("allowParallel")]
        public bool AllowParallel { get; set; }

        [XmlAttribute("useMappings")]
        public bool UseMappings { get; set; }

        [XmlAttribute("includeContext")]
        public bool IncludeContext { get; set; }
    }
}
