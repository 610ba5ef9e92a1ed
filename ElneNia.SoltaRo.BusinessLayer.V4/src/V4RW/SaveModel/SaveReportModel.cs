namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

/// <summary>
/// A report source file together with the worksheets selected from it.
/// </summary>
public class SaveReportModel
{
    public string Name { get; set; }
    public string SourceFileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public List<SaveWorksheetModel> Worksheets { get; set; } = new();

    /// <summary>
    /// Used in the wpf version for the display in the grid
    /// </summary>
    public override string ToString()
    {
        return this.Name ?? "";
    }
}
