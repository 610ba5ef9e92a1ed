/*
 * Says which way a page break runs; None is the zero default.
 */
namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types
{
    internal enum RWPageBreakMode
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
    }
}
