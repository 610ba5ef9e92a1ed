/*
 * Holds one recipient parameter's name and value model, and turns the obsolete string value and
 * type into a value model through SaveParameterValueModelFactory.
 */
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.ParameterTypes;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

public class SaveRecipientParameterModel
{
    public string ParameterName { get; set; }

    /// <summary>
    /// The model containing the value of the parameter
    /// </summary>
    public ISaveParameterValueModel ValueModel { get; set; }

    [Obsolete] public string ParameterValue { get; set; }
    [Obsolete] public ParameterType? ParameterType { get; set; }
    [Obsolete] public bool CycleOnJob { get; set; } = false;
    [Obsolete] public bool Collate { get; set; } = false;

    /// <summary>
    /// ValueModel is built from the legacy fields only when absent, and those fields are reset
    /// either way, so a second call changes nothing; a missing legacy type is passed as None.
    /// </summary>
    public void UpgradeParameterModel()
    {
        if (ValueModel == null)
        {
            ValueModel = SaveParameterValueModelFactory.CreateInstance(this.ParameterName, this.ParameterType ?? ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types.ParameterType.None, this.ParameterValue ?? string.Empty);
        }
        this.ParameterValue = null;
        this.ParameterType = ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types.ParameterType.Obsolete;
    }

    public override string ToString()
    {
        // Shows the value model's type name, or the legacy type when no model exists.
        return "" + this.ParameterName + " - " + (ValueModel?.GetType().Name ?? ParameterType.ToString());
    }

}
