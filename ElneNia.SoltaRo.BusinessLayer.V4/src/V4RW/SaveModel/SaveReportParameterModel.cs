namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.ParameterTypes;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

/// <summary>
/// A parameter bound to a worksheet location, with its own RunOrder, upgraded the same way as the
/// job parameters.
/// </summary>
public class SaveReportParameterModel
{
    public string Name { get; set; }

    /// <summary>
    /// The model containing the value of the parameter
    /// </summary>
    public ISaveParameterValueModel? ValueModel { get; set; }


    public string WorksheetLocation { get; set; } = string.Empty;
    public int RunOrder { get; set; } = default;

    //------- Legacy value storage - not included in the save file anymore
    // Kept as maybe we can reuse this for the "loose" style storage
    // at some point - Original thinking at the time was that this was not required at all since
    // variables no longer require different handling and list by now has the actual list of selected values
    // So new projects should never write these values or types
    [Obsolete] public ParameterType? ParamType { get; set; } = null;
    [Obsolete] public string? ParamValue { get; set; }

    /// <summary>
    /// Leaves an existing ValueModel alone. The legacy fields are cleared either way, so the
    /// upgrade can be repeated.
    /// </summary>
    public void UpgradeParameterModel()
    {
        if (ValueModel == null)
        {
            // A null ParamType becomes None here.
            ValueModel = SaveParameterValueModelFactory.CreateInstance(this.Name, this.ParamType ?? ParameterType.None, this.ParamValue ?? string.Empty);
        }
        this.ParamValue = null;
        // After the upgrade, ToString reports the value model type and no longer the legacy type.
        this.ParamType = ParameterType.Obsolete;
    }

    public override string ToString()
    {
        return "" + this.Name + " - " + (ValueModel?.GetType().Name ?? ParamType.ToString());
    }
}
