/*
 * Holds the persisted form of the MDX repeater parameter: server, MDX template, alias and source
 * parameter name, copied to and from MDXRepeaterValueModel. GetValue returns an empty string, so
 * the four properties carry all of the state.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

public class SaveMDXRepeaterValueModel : ISaveParameterValueModel
{
    public string SerializedName => "SaveMDXRepeaterValueModel";
    public string MDXQuery { get; set; }
    public string ServerName { get; set; }
    public string RepeatParameter { get; set; }
    public string Alias { get; set; }

    public string GetValue()
    {
        return string.Empty;
    }
}
