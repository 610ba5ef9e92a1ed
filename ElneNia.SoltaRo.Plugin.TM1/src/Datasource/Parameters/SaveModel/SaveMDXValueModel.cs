/*
 * Persists an MDX parameter as a colon-separated string of the form server:Dimension:query.
 * GetValue writes this form and the string constructor parses it. Alias is not part of the string.
 */
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

public class SaveMDXValueModel : ISaveParameterValueModel
{
    public string SerializedName => "SaveMDXValueModel";
    public string MDXQuery { get; set; }
    public string ServerName { get; set; }
    public string Alias { get; set; }

    public SaveMDXValueModel()
    {
    }

    /// <summary>
    /// Example: "srv:Dimension:q" splits into three parts, giving ServerName srv; after the first
    /// part is dropped, MDXQuery is q. "a:q" gives an empty ServerName and MDXQuery q. Input with
    /// fewer than two parts leaves every property null.
    /// </summary>
    public SaveMDXValueModel(string value)
    {
        var split = value.Split(':');
        if (split.Length < 2)
        {
            return;
        }
        ServerName = split.Length == 2 ? string.Empty : split[0];
        if (split.Length > 2)
        {
            split = split.Skip(1).ToArray();
        }
        MDXQuery = split[1];
    }

    public string GetValue()
    {
        return $"{ServerName}:Dimension:{MDXQuery}";
    }
}
