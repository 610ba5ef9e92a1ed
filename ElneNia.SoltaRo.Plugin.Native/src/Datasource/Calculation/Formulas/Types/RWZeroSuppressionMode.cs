/*
 * Chooses between hiding and deleting for zero suppression; None is the zero default.
 */
namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types
{
    internal enum RWZeroSuppressionMode
    {
        None = 0,
        Hide = 1,
        Delete = 2,
    }
}
