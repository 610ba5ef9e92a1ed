/*
 * Attributes that identify the modeled sheet to export: its name, whether it is global, whether
 * all columns are included and whether numeric IDs are used. XmlSerializer writes each flag as
 * true or false.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AIModeledSheet
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("isGlobal")]
        public bool IsGlobal { get; set; }

        [XmlAttribute("includeAllColumns")]
        public bool IncludeAllColumns { get; set; }

        [XmlAttribute("useNumericIDs")]
        public bool UseNumericIDs { get; set; }
    }
}
