/*
 * Builds the list of sheets from the output node of an exportSheets reply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportSheets.Response
{
    public class AIExportSheetsOutput
    {
        public AIExportSheetsOutput() { }

        /// <summary>
        /// This constructor is private, so building from XML goes through CreateInstance, which
        /// returns null for a missing node.
        /// </summary>
        AIExportSheetsOutput(XmlNode node)
        {
            // Each child of <sheets>, whatever its element name, becomes an AISheet; a null node
            // list gives an empty list.
            Sheets = node.SelectNodes("sheets/*")?.OfType<XmlNode>().Select(x => new AISheet(x)).ToList() ?? new List<AISheet>();
        }

        public static AIExportSheetsOutput CreateInstance(XmlNode node)
        {
            if (node == null) return null;
            return new AIExportSheetsOutput(node);
        }

        public List<AISheet> Sheets { get; set; }
    }
}
