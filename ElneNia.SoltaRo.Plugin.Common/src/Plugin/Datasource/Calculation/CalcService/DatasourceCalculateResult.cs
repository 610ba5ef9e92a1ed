namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;

/// <summary>
/// Represents the result of a datasource calculation operation.
/// </summary>
public class DatasourceCalculateResult : IDatasourceCalculateResult
{
    /// <summary>
    /// Lists all attempted data input tuples.
    /// </summary>
    public List<IInputTupleLog>? InputTuples { get; set; }

    /// <summary>
    /// Gets or sets the exceptions that occurred during the datasource calculation operation.
    /// </summary>
    public List<Exception> Exceptions { get; set; } = [];
    
    /// <summary>
    /// Additional details that can be shows on the log.
    /// </summary>
    public string AdditionalReportDetails { get; set; }
    
    /// <summary>
    /// Flags that updates to the workbook are final and should the
    /// recalc / save event be triggered.
    /// </summary>
    public bool WorkbookModified { get; set; } = true;
}
