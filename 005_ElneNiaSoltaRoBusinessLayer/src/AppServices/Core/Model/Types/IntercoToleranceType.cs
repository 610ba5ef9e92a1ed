namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

/// <summary>
/// AbsoluteThenPercentage appears to use both tolerance values passed alongside it.
/// </summary>
public enum IntercoToleranceType
{
    Absolute = 0,
    Percentage,
    AbsoluteThenPercentage
}
