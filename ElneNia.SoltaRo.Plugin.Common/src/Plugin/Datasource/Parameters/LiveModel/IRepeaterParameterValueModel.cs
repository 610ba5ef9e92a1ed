/*
 * Holds the name of the parameter that a repeater value repeats over.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel
{
    public interface IRepeaterParameterValueModel
    {
        string RepeatParameter { get; set; }
    }
}
