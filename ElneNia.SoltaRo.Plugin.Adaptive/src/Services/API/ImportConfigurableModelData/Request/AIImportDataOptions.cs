/*
 * Options for the configurable model import, written as attributes of <importDataOptions>.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    public class AIImportDataOptions
    {
        public AIImportDataOptions()
        {
        }

        /// <summary>
        /// This is a bool, written as true or false; in the cube import the same attribute is a
        /// string.
        /// </summary>
        [XmlAttribute("planOrActuals")]
        public bool PlanOrActuals { get; set; }

        [XmlAttribute("moveBPtr")]
        public bool MoveBPtr { get; set; }

        [XmlAttribute("allowParallel")]
        public bool AllowParallel { get; set; }

        [XmlAttribute("useMappings")]
        public bool UseMappings { get; set; }

        /// <summary>
        /// An int, so it is written as a number and not as true or false.
        /// </summary>
        [XmlAttribute("replaceExisting")]
        public int ReplaceExisting { get; set; }

        /// <summary>
        /// When this is null, XmlSerializer leaves the importKey attribute out.
        /// </summary>
        [XmlAttribute("importKey")]
        public string ImportKey { get; set; }

        [XmlAttribute("includeContext")]
        public bool IncludeContext { get; set; }
    }
}
