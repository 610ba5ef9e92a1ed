/*
 * Carries a report as the body of a customReportValues call, written under a call root with a
 * report child; XmlSerializer uses the parameterless constructor.
 */
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request ;

[XmlRoot("call")]
public class AICustomReportValuesCall: AICall
{
    public AICustomReportValuesCall(): base("")
    {
    }
    
    public AICustomReportValuesCall(AIReport report): base("customReportValues")
    {
        Report = report;
    }
    
    [XmlElement("report")]
    public AIReport? Report { get; set; }

}
