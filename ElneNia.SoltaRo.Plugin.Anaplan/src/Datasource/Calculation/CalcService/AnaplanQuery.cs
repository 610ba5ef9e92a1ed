/*
 * Carries one module read: the data provider, the row, column and page axis queries, the view, the
 * cell count and the AnaplanDataResult. The three axes match the parameters of
 * IModuleDataProvider.LoadData, whose return type DataResult has.
 */
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.ReportParser.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

public class AnaplanQuery
{
    public IModuleDataProvider ModuleDataProvider { get; set; }
    public AxisQuery RowsAxis { get; set; }
    public AxisQuery ColsAxis { get; set; }
    public AxisQuery PagesAxis { get; set; }
    public int CellCount { get; set; }
    public View View { get; set; }

    public AnaplanDataResult DataResult { get; set; }
}
