namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;

/// <summary>
/// Suppression can be off, automatic, or driven by a cell reference.
/// </summary>
public enum SuppressionOptionsEnum
{
    None,
    Automatic,
    CellReference,
    // The suppression dialog names None so.
    DoNotModify = None,
}
