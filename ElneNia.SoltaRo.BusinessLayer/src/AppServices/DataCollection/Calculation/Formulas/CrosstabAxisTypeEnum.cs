namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;
/// <summary>
/// Indicates whether the identifiers should run against a source's columns or against the source's rows.
/// </summary>
public enum CrosstabAxisTypeEnum
{
    /// <summary>
    /// Do not do crosstab identifier matching
    /// </summary>
    None,
    /// <summary>
    /// Run crosstab identifier matching against the source's rows
    /// </summary>
    Row,
    /// <summary>
    /// Run crosstab identifier matching against the source's columns
    /// </summary>
    Column
}
