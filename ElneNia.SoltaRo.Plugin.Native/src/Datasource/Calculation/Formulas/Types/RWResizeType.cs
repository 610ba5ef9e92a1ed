/*
 * Says whether a resize acts on rows or columns; None is zero.
 */
namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types
{
    internal enum RWResizeType
    {
        None = 0,
        Rows = 1,
        Columns = 2,
    }
}
