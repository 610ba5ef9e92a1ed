namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// A value to write to one cube cell.
/// </summary>
public class SoltaRoCubeCellUpdateRequestDto
{
    public SoltaRoCubeCellQueryDto TargetCell { get; set; }

    public object Value { get; set; }
}
