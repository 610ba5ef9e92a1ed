namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;

/// <summary>
/// Says whether a selection is taken from a cell reference.
/// </summary>
public enum SelectionTypeEnum
{
    None,
    CellReference,
    // The tab colour dialog names None so.
    DoNotModify = None,
}
