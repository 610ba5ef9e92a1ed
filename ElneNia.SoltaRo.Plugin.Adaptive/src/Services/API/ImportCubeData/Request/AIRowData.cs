/*
 * Row data for the cube import: the header cells joined by '|' and the rows written as
 * <rows><row>…</row></rows>.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request
{
    public class AIRowData
    {
        public AIRowData(List<string> header, List<List<string>> rows)
        {
            Header = string.Join("|", header);
            // Each row is turned into one string by ToDelimitedList, with '|' as the delimiter.
            Rows = rows.Select(x => x.ToDelimitedList("|")).ToList();
        }
        public AIRowData()
        {
        }

        [XmlElement("header")]
        public string Header { get; set; }

        [XmlArray("rows")]
        [XmlArrayItem("row")]
        public List<string> Rows { get; set; }
    }
}
