using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.ParameterTypes;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

/// <summary>
/// Job-level parameter. The legacy ParamType and ParamValue pair is turned into ValueModel by
/// UpgradeParameterModel.
/// </summary>
public class SaveParameterModel
{
    public string Name { get; set; }

    /// <summary>
    /// The model containing the value of the parameter
    /// </summary>
    public ISaveParameterValueModel? ValueModel { get; set; }

    //------- Legacy value storage - not included in the save file anymore
    // Kept as maybe we can reuse this for the "loose" style storage
    // at some point - Original thinking at the time was that this was not required at all since
    // variables no longer require different handling and list by now has the actual list of selected values
    // So new projects should never write these values or types
    [Obsolete] public ParameterType ParamType { get; set; }
    [Obsolete] public string? ParamValue { get; set; }

    /// <summary>
    /// Builds ValueModel from the legacy fields if it is absent, then always clears them. A second
    /// call keeps the existing ValueModel and only clears again.
    /// </summary>
    public void UpgradeParameterModel()
    {
        if (ValueModel == null)
        {
            // A null ParamValue is passed on as an empty string. The factory also treats a default
            // ParamType as a list.
            ValueModel = SaveParameterValueModelFactory.CreateInstance(this.Name, this.ParamType, this.ParamValue ?? string.Empty);
        }
        this.ParamValue = null;
        // Marks the legacy type as consumed so that it no longer describes the value.
        this.ParamType = ParameterType.Obsolete;
    }

    public override string ToString()
    {
        return "" + this.Name + " - " + (ValueModel?.GetType().Name ?? ParamType.ToString());
    }

}
