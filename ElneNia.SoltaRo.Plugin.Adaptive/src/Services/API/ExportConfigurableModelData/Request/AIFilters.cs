/*
 * Filter block of the export request: an optional time span and a list of levels written as
 * <levels><level .../></levels>.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AIFilters
    {

        [XmlElement("timeSpan")]
        public AITimeSpan TimeSpan { get; set; }

        /// <summary>
        /// The list starts empty rather than null, so an empty &lt;levels/&gt; element is written
        /// when no level is added.
        /// </summary>
        [XmlArray("levels")]
        [XmlArrayItem("level")]
        public List<AILevel> Levels { get; set; } = new List<AILevel>();
    }
}
