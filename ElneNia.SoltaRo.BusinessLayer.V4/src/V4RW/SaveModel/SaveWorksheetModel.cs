/*
 * Holds one worksheet's saved settings: its cell addresses, inclusion flag, run order, parameter
 * sets and report parameters.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

public class SaveWorksheetModel
{
    public string Name { get; set; }
    public string OutputNameAddress { get; set; } = string.Empty;
    public string ZeroSuppressAddress { get; set; } = string.Empty;
    public string OutputOrderAddress { get; set; } = string.Empty;
    public string ValidationAddress { get; set; } = string.Empty;
    /// <summary>
    /// Included has no initializer, so it is false unless set.
    /// </summary>
    public bool Included { get; set; }
    public List<SaveReportParameterModel> ParameterList { get; set; } = new();
    public int RunOrder { get; set; } = default;
    public bool UseParameterSets { get; set; } = false;
    public string ParameterSets { get; set; } = string.Empty;

    /// <summary>
    /// Used in the wpf version for the display in the grid
    /// </summary>
    public override string ToString()
    {
        // For example, an included sheet named Sales with three parameters shows as "Sales
        // Included 3 Parameters".
        return $"{this.Name} {(this.Included ? "Included" : "Excluded")} {this.ParameterList.Count} Parameters";
    }
}
