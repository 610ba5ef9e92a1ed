namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Worksheet.Types;

/// <summary>
/// Says how an option value is given: by cell reference or literal text.
/// </summary>
public enum OptionValueTypeEnum
{
    None,
    CellReference,
    LiteralText,
    // The worksheet option dialogs name None and LiteralText so.
    DoNotModify = None,
    Literal = LiteralText,
}
