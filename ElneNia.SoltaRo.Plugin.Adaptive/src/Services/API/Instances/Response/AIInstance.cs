/*
 * Holds one instance entry from an instance export response. Each property is read from one
 * attribute of the node through the Select helper, which is given a fallback value.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Response;
public class AIInstance
{
    /// <summary>
    /// The parameterless constructor leaves every property at its default: null strings and a
    /// SessionTimeout of 0.
    /// </summary>
    public AIInstance()
    {
    }

    public AIInstance(XmlNode node)
    {
        this.Code = node.Select("@code", "");
        this.Name = node.Select("@name", "");
        // The fallback here is -1 rather than 0, so a caller can tell an absent timeout from a
        // real value.
        this.SessionTimeout = node.Select("@sessionTimeout", -1);
        this.SystemCurrency = node.Select("@systemCurrency", "");
        this.Products = node.Select("@products", "");
        this.Options = node.Select("@options", "");
        this.DataSources = node.Select("@datasources", "");
        // The four Workday fields pass null as their fallback, where the other strings pass an
        // empty string.
        this.WorkdayTenantId = node.Select("@workdayTenantID", (string)null);
        this.WorkdayEnvironment = node.Select("@workdayEnvironment", (string)null);
        this.WorkdayUiUrl = node.Select("@workdayUiUrl", (string)null);
        this.WorkdayRestUrl = node.Select("@workdayRestUrl", (string)null);
    }

    public string Code { get; set; }
    public string Name { get; set; }
    public int SessionTimeout { get; set; }
    public string SystemCurrency { get; set; }
    public string Products { get; set; }
    public string Options { get; set; }
    public string DataSources { get; set; }
    public string WorkdayTenantId { get; set; }
    public string WorkdayEnvironment { get; set; }
    public string WorkdayUiUrl { get; set; }
    public string WorkdayRestUrl { get; set; }
}
