/*
 * Says whether a page break is placed before or after; None is zero.
 */
namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types
{
    internal enum RWPageBreakPosition
    {
        None = 0,
        Before = 1,
        After = 2,
    }
}
