/*
 * Reads a quick report query layout from an XML node. The node's Class attribute must hold the
 * expected result-mapping value. Its Field children then supply the id, caption, format version,
 * data source type, two boolean flags and the hierarchy lists for the title, column and row axes.
 * Column and row hierarchies receive an alias when a property key is contained in the hierarchy
 * name. All parsing happens in the constructor, so every property is set once it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class QuickReportQueryLayout
{
    /// <summary>
    ///     This constructor also parses the 'CognosOfficeReporting' XElement inner xml.
    /// </summary>
    /// <param name="quickReportQueryNode"></param>
    /// <exception cref="ArgumentException"></exception>
    public QuickReportQueryLayout(XmlNode quickReportQueryNode)
    {
        // Only this exact, case-sensitive value is accepted.
        if (quickReportQueryNode.Attributes["Class"].Value != "Cognos.Office.Reporting.Mapping.ResultMapping")
            throw new ArgumentException("The selected quick report query layout is invalid.");

        // Only direct Field children are read. Order does not matter, since each name sets its own
        // value, and when a name repeats the last one wins.
        var queryChildNodes = quickReportQueryNode.SelectNodes("Field");
        XmlNodeList? queryHierarchyNodes = null;
        XmlNodeList? columnDefinitionNodes = null;
        XmlNodeList? rowDefinitionNodes = null;

        foreach (XmlNode queryChildNode in queryChildNodes)
        {
            // Every field must have a Name; Value is optional and becomes null when it is absent.
            var name = queryChildNode.Attributes["Name"].Value;
            var value = queryChildNode.Attributes["Value"]?.Value;

            if (name == "Version") FormatVersion = value;

            if (name == "m_Name") Id = value;

            if (name == "m_Caption") Caption = value;

            if (name == "m_DataSourceType") DataSourceType = value;

            // A missing or unparsable value leaves the flag at false.
            if (name == "m_IndentRows" && bool.TryParse(value, out var result)) IndentRows = result;

            if (name == "m_UseFormats" && bool.TryParse(value, out var result1)) UseFormats = result1;

            // The loop only records the node lists; the hierarchies are built after it.
            if (name == "m_Slicers")
                queryHierarchyNodes = queryChildNode.SelectNodes("Collection/Element");

            if (name == "m_ColumnDefinition")
                columnDefinitionNodes =
                    queryChildNode.SelectNodes("Class/Field");

            // The field name is matched exactly as written.
            if (name == "m_RowDefiniton")
                rowDefinitionNodes =
                    queryChildNode.SelectNodes("Class/Field");
        }

        // Title hierarchies carry no alias; each element's Value is taken as its unique name.
        if (queryHierarchyNodes != null)
            foreach (XmlNode queryHierarchyNode in queryHierarchyNodes)
            {
                var hierarchyUniqueName = queryHierarchyNode.Attributes["Value"].Value;
                SlicerAxis.Add(new QuickReportHierarchy(
                    hierarchyUniqueName));
            }

        // A null node list leaves that axis empty.
        PopulateXorYAxis(columnDefinitionNodes, ColumnAxis);
        PopulateXorYAxis(rowDefinitionNodes, RowAxis);
    }

    public string Id { get; set; }
    public string FormatVersion { get; set; }
    public string Caption { get; set; }
    public string DataSourceType { get; set; }
    public bool IndentRows { get; set; }
    public bool UseFormats { get; set; }
    public List<QuickReportHierarchy> SlicerAxis { get; set; } = new();
    public List<QuickReportHierarchy> RowAxis { get; set; } = new();
    public List<QuickReportHierarchy> ColumnAxis { get; set; } = new();

    /// <summary>
    /// Scans an axis's Class/Field nodes for the hierarchy list and the property pairs, builds a
    /// map from key to alias, then adds one hierarchy per listed element in element order.
    /// </summary>
    private void PopulateXorYAxis(XmlNodeList axisNodes, List<QuickReportHierarchy> axisToPopulate)
    {
        if (axisNodes != null)
        {
            XmlNodeList? queryHierarchyMemberPropertyNodes = null;
            XmlNodeList? queryHierarchyNodes = null;

            foreach (XmlNode queryChildNode in axisNodes)
            {
                var name = queryChildNode.Attributes["Name"].Value;

                if (name == "m_Hierarchies")
                    queryHierarchyNodes = queryChildNode.SelectNodes("Collection/Element");

                if (name == "m_Properties")
                    queryHierarchyMemberPropertyNodes =
                        queryChildNode.SelectNodes("Collection/Pair");
            }

            var aliases = new Dictionary<string, string>();
            // In the complex hierarchy dimension options there are different properties relating to output
            // To cater for it we are amending this 'HierarchySernames' as a dictionary of one entry -> 'uniquename,alias'
            // -> alias captured in Properties
            if (queryHierarchyMemberPropertyNodes != null)
                foreach (XmlNode xmlNode in queryHierarchyMemberPropertyNodes)
                {
                    var keyNode = xmlNode.SelectSingleNode("Key");
                    var valueNode = xmlNode.SelectSingleNode("Value");

                    // Drops the first five characters of each key, e.g. a 10-character key keeps
                    // its last 5. A key shorter than five characters throws, and a repeated
                    // trimmed key makes Add throw.
                    aliases.Add(keyNode.Attributes["Value"].Value[5..], valueNode.Attributes["Value"].Value);
                }

            foreach (XmlNode hierarchyNode in queryHierarchyNodes)
            {
                var hierarchy = hierarchyNode.Attributes["Value"].Value;
                // Matches by substring, and the first matching key found wins, e.g. key "Region"
                // matches "[Region].[Region]".
                var alias = aliases.Keys.ToList().FirstOrDefault(k => hierarchy.Contains(k));

                if (alias != null)
                    axisToPopulate.Add(new QuickReportHierarchy(
                        hierarchy,
                        aliases[alias]));
                else
                    axisToPopulate.Add(new QuickReportHierarchy(
                        hierarchy, null));
            }
        }
    }
}
