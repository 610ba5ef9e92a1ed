namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;

/// <summary>
/// How IC elims decide which journals are reversed at first: by an absolute amount, a
/// percentage, the absolute amount then the percentage, or by IC code.
/// </summary>
public enum ICElimsToleranceType
{
    Absolute,
    Percentage,
    AbsoluteThenPercentage,
    ICCode
}
