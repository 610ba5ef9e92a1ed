/*
 * Parses an exportActiveCurrencies response. AICurrencyResponse reads the success and obsolete
 * flags and hands the output element to AICurrencyOutput, which reads a sequence number and builds
 * one AICurrency per currencies/currency node.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;

public class AICurrency
{

    public AICurrency() { }

    public AICurrency(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Code = node.Select("@code", "");
        Precision = node.Select("@precision", -1);
        // Kept as an int with 0 as its default, unlike the boolean UserDefined, so callers compare
        // it with a number rather than treating it as a flag.
        IsReportingCurrency = node.Select("@isReportingCurrency", 0);
        UserDefined = node.Select("@userDefined", false);
        Description = node.Select("@description", "");
    }

    public string Description { get; set; }
    public bool UserDefined { get; set; }
    public int IsReportingCurrency { get; set; }
    public int Precision { get; set; }
    public string Code { get; set; }
    public int Id { get; set; }
}

public class AICurrencyOutput
{
    public AICurrencyOutput() { }

    private AICurrencyOutput(XmlNode node)
    {
        // Paths are relative to the output node, so seqNo is taken from its currencies child, with
        // -1 passed as the default.
        SeqNo = node.Select("currencies/@seqNo", -1);
        Currencies = node.SelectNodes("currencies/currency")?.OfType<XmlNode>().Select(x => new AICurrency(x)).ToList() ?? new();
    }

    public static AICurrencyOutput CreateInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new (node);
    }

    public int SeqNo { get; set; }
    public List<AICurrency> Currencies { get; set; }
}

public class AICurrencyResponse
{
    public AICurrencyResponse() { }

    public AICurrencyResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Output = AICurrencyOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AICurrencyOutput Output { get; set; }
}
