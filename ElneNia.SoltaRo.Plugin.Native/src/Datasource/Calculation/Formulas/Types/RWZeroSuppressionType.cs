/*
 * Says whether zero suppression acts on rows or columns; None is zero.
 */
namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types
{
    internal enum RWZeroSuppressionType
    {
        None = 0,
        Rows = 1,
        Columns = 2,
    }
}
