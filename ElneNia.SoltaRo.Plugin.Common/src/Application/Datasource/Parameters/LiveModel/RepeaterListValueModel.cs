/*
 * List parameter value that also records a SourceParameter name and a RepeaterValue. It can be
 * built from a SaveRepeaterListValueModel and converted back into one, carrying the three fields
 * both ways.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;

public class RepeaterListValueModel : ListValueModel
{
    public string SourceParameter { get; set; }

    public string RepeaterValue { get; set; }

    /// <summary>
    /// Chains to the field constructor, which passes the item list to the ListValueModel base.
    /// </summary>
    public RepeaterListValueModel(SaveRepeaterListValueModel saveModel)
        : this(saveModel.SourceParameter, saveModel.RepeaterValue, saveModel.Items)
    {
    }

    public RepeaterListValueModel(string sourceParameter, string repeaterValue, List<string> items)
        : base(items)
    {
        SourceParameter = sourceParameter;
        RepeaterValue = repeaterValue;
    }

    /// <summary>
    /// Items.ToList() copies the list, so the clone and the original can be edited separately. The
    /// two strings are shared, since strings are immutable.
    /// </summary>
    public override IParameterValueModel Clone()
    {
        return new RepeaterListValueModel(SourceParameter, RepeaterValue, Items.ToList());
    }

    /// <summary>
    /// The saved model also gets its own copy of Items, so later edits to this object do not alter
    /// it.
    /// </summary>
    public override ISaveParameterValueModel GetSaveModel()
    {
        return new SaveRepeaterListValueModel()
        {
            SourceParameter = SourceParameter,
            RepeaterValue = RepeaterValue,
            Items = Items.ToList()
        };
    }
}
