/*
 * Header and rows for the configurable model import. The header is the column names joined by '|',
 * and each row becomes an AIRow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    public class AIRowData
    {
        public AIRowData(List<string> header, List<List<string>> rows)
        {
            Header = string.Join("|", header);
            Rows = rows.Select(x => new AIRow(x)).ToList();
        }
        public AIRowData()
        {
        }

        [XmlElement("header")]
        public string Header { get; set; }

        /// <summary>
        /// XmlElement on a list writes each AIRow as its own repeated &lt;rows&gt; element under
        /// rowData, each holding one &lt;row&gt; child.
        /// </summary>
        [XmlElement("rows")]
        public List<AIRow> Rows { get; set; }
    }
}
