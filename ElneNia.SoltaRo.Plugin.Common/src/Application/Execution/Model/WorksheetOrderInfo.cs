/*
 * Pairs a worksheet name with its order index.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class WorksheetOrderInfo
{
    public string WorksheetName { get; set; }
    public int WorksheetOrderIndex { get; set; }
}
