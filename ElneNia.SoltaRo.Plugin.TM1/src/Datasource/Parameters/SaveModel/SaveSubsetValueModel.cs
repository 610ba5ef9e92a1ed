/*
 * Persists a reference to a dimension subset as server:dimension:subset. GetValue writes this form
 * and the string constructor parses it.
 */
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Server.Plugin.Drilldown;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

public class SaveSubsetValueModel : ISaveParameterValueModel
{
    public string SerializedName => "SaveSubsetValueModel";
    public string Subset { get; set; }
    public string Dimension { get; set; }
    public string ServerName { get; set; }

    public SaveSubsetValueModel()
    {
    }

    /// <summary>
    /// Example: "srv:Dim:Sub" gives ServerName srv, Dimension Dim and Subset Sub, while "Dim:Sub"
    /// gives an empty ServerName. When the server is empty, GetValue writes ":Dim:Sub", which still
    /// splits into three parts, so ServerName reads back as empty. Input with fewer than two parts
    /// leaves every property null.
    /// </summary>
    public SaveSubsetValueModel(string value)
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

        Dimension = split[0];
        Subset = split[1];
    }

    public string GetValue()
    {
        return $"{ServerName}:{Dimension}:{Subset}";
    }
}
