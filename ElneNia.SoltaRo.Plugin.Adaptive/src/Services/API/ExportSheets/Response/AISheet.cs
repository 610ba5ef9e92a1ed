/*
 * Parses one sheet entry from an exportSheets reply. The element name decides the sheet type, and
 * the attributes are read with fixed fallbacks.
 */
using ElneNia.Utils.Static;
using System.Xml;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportSheets.Response
{
    public class AISheet
    {
        public AISheet() { }

        public AISheet(XmlNode node)
        {
            // An element named anything other than standard-sheet, modeled-sheet or cube-sheet
            // leaves SheetType at the enum's default value.
            if (node.Name == "standard-sheet")
            {
                SheetType = AISheetType.Standard;
            }
            else if (node.Name == "modeled-sheet")
            {
                SheetType = AISheetType.Modeled;
            }
            else if (node.Name == "cube-sheet")
            {
                SheetType = AISheetType.Cube;
            }
            // Absent attributes fall back: the id to -1, name, description and prefix to an empty
            // string, and both flags to false.
            Id = node.Select("@id", -1);
            Name = node.Select("@name", "");
            Description = node.Select("@description", "");
            Prefix = node.Select("@prefix", "");
            IsGlobal = node.Select("@isGlobal", false);
            RecalculateOnDemand = node.Select("@recalculateOnDemand", false);
        }
        public AISheetType SheetType { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Prefix { get; set; }
        public bool IsGlobal { get; set; }
        public bool RecalculateOnDemand { get; set; }
    }
}
