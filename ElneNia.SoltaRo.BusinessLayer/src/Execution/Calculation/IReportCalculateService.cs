/*
 * Calculates an Aspose.Cells workbook, logging to an archive logger and honouring cancellation;
 * Calculate is asynchronous, ProcessInput synchronous, and GetProgressReport reports progress.
 */
using System.Threading;
using System.Threading.Tasks;
using Aspose.Cells;
using ElneNia.SoltaRo.BusinessLayer.Execution.Calculation.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;

public interface IReportCalculateService
{
    ProgressReport GetProgressReport();
    Task<CalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken);
    CalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken);
}
