/*
 * Datasource calculation over an Aspose.Cells workbook, with a synchronous ProcessInput and an
 * asynchronous Calculate. Both take a logger and a cancellation token.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService
{
    public interface IDatasourceCalculationService
    {
        /// <summary>
        /// Subscribers receive the workbook and a bool with each request.
        /// </summary>
        event Action<Aspose.Cells.Workbook, bool> OnRecalculateRequested;
        int PreferredOrder { get; }
        int StifleProgress { get; }
        int DataPointsTotal { get; }
        int DataPointsProcessed { get; }

        void RegisterCustomFormulas();
        IDatasourceCalculateResult ProcessInput(Aspose.Cells.Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken);
        Task<IDatasourceCalculateResult> Calculate(Aspose.Cells.Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken);
    }
}
