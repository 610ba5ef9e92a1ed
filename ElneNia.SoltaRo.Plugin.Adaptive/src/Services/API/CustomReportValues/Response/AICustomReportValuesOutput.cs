/*
 * Wraps the output node of a custom report values response. The factory returns null for a missing
 * node, and Report is null when there is no report child.
 */
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AICustomReportValuesOutput
{
    public AICustomReportValuesOutput()
    {
    }

    public static AICustomReportValuesOutput CreateInstance(XmlNode node)
    {
        if (node is null)
            return null;
        return new AICustomReportValuesOutput(node);
    }

    private AICustomReportValuesOutput(XmlNode node)
    {
        Report = AIReport.CreateInstance(node.SelectSingleNode("report"));
    }

    public AIReport Report { get; set; }
}
