/*
 * Maps one XML node's attributes into typed properties. Each read is paired with a value of the
 * property's type, such as -1, an empty string or DateTime.MinValue. Each child locales/locale
 * node becomes an AILocaleValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;

public class AIInitialBalance
{
    /// <summary>
    /// Leaves every property at its type default, including a null Locales list.
    /// </summary>
    public AIInitialBalance()
    {
    }

    public AIInitialBalance(XmlNode node)
    {
        Code = node.Select("@code", "");
        Label = node.Select("@label", "");
        ShortName = node.Select("@shortName", "");
        StratumId = node.Select("@stratumId", -1);
        Timeslot = node.Select("@timeslot", -1);
        EncodedTimePeriod = node.Select("@encodedTimePeriod", "");
        Id = node.Select("@id", -1);
        Start = node.Select("@start", DateTime.MinValue);
        End = node.Select("@end", DateTime.MinValue);
        LegacyReportTimeId = node.Select("@legacyReportTimeId", "");
        LegacySheetTimeId = node.Select("@legacySheetTimeId", "");
        // The null-coalescing fallback gives an empty list with capacity 0 when SelectNodes yields
        // null.
        Locales = node.SelectNodes("locales/locale")?.OfType<XmlNode>().Select(x => new AILocaleValue(x)).ToList() ??
                  new List<AILocaleValue>(0);
    }

    public DateTime End { get; set; }
    public DateTime Start { get; set; }
    public string EncodedTimePeriod { get; set; }
    public int Timeslot { get; set; }
    public int StratumId { get; set; }
    public string ShortName { get; set; }
    public string Label { get; set; }
    public string Code { get; set; }
    public int Id { get; set; }
    public string LegacyReportTimeId { get; set; }
    public string LegacySheetTimeId { get; set; }

    public List<AILocaleValue> Locales { get; set; }
}
