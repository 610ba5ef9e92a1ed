/*
 * Enumerates the axes Rows, Columns and Filters, with None as the zero default.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;

public enum AxisTypeEnum
{
    None = 0,
    Rows,
    Columns,
    Filters,
}
