/*
 * A sheet range together with its cell values. QuickReportDefinition expects one value for each
 * pair of row tuple and column tuple.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportDataRange : QuickReportRange
{
    public List<QuickReportValue> Values { get; set; } = new();
    public QuickReportDataRange(int startRow, int rowCount, int startColumn, int columnCount) : base(startRow, rowCount, startColumn,
        columnCount)
    {
    }
}
