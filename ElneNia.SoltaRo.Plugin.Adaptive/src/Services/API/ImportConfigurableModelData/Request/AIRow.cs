/*
 * Wraps one import row as a <row> element that holds its cells joined by '|'. For example, the
 * cells a, b and c become a|b|c.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    public class AIRow
    {
        public AIRow(List<string> row)
        {
            Row = string.Join("|", row);
        }
        public AIRow() { }

        [XmlElement("row")]
        public string Row { get; set; }
    }
}
