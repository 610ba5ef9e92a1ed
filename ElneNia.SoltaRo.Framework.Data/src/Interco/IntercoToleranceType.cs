/*
 * Tolerance modes passed with two tolerance values to GetOLAPIntercompanyTransactions; zero is
 * Absolute.
 */
namespace ElneNia.SoltaRo.Framework.Data.Interco;

public enum IntercoToleranceType
{
    Absolute = 0,
    Percentage,
    AbsoluteTestPercentage
}
