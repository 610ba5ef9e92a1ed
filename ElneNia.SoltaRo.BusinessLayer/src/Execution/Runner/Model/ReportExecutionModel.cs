/*
 * Pairs a runtime report with the calculation service used for it. Both properties are settable
 * and start null.
 */
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

public class ReportExecutionModel
{
    public RuntimeReportV5 Report { get; set; }

    public ReportCalculationService CalcService { get; set; }
}
