using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;

/// <summary>
/// The cells of one module query: as a grid of rows by columns, and as one tuple per cell.
/// </summary>
public class AnaplanDataResult
{
    public AxisQuery RowsAxis { get; set; }
    public AxisQuery ColsAxis { get; set; }
    public AxisQuery PagesAxis { get; set; }
    public object[,] Data { get; set; }
    public List<AnaplanTuple> TupleData { get; set; }
}
