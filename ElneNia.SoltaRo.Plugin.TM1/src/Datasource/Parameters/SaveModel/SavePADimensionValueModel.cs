/*
 * Persists a dimension-and-subset selection together with its chosen elements as
 * server:dimension:subset:elements, with the elements joined by semicolons. GetValue writes this
 * form and the string constructor reads it back.
 */
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Server.Plugin.Drilldown;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Plugin.DrillDown;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

public class SavePADimensionValueModel : ISaveParameterValueModel
{
    public string SerializedName => "SavePADimensionValueModel";
    public List<string> Elements { get; set; }
    public string Subset { get; set; }
    public string Dimension { get; set; }
    public string ServerName { get; set; }

    public SavePADimensionValueModel()
    {
    }

    /// <summary>
    /// Example: "srv:Dim:Sub:a;b" splits into four parts. ServerName becomes srv, the first part is
    /// dropped, and what remains gives Dimension Dim, Subset Sub and Elements [a, b]. Input with
    /// fewer than two parts returns early with every property null.
    /// </summary>
    public SavePADimensionValueModel(string value)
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
        Elements = split[2].Split(';').ToList();
    }

    public string GetValue()
    {
        return $"{ServerName}:{Dimension}:{Subset}:{string.Join(";", Elements)}";
    }
}
