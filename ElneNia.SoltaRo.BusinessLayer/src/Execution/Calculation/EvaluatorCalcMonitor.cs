/*
 * Lets an Aspose.Cells calculation be cancelled: before each cell is calculated it checks the
 * token given at construction and interrupts the whole calculation once cancellation is requested.
 */
using System.Threading;
using Aspose.Cells;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;

public class EvaluatorCalcMonitor : AbstractCalculationMonitor
{
    private readonly CancellationToken _cancellationToken;

    public EvaluatorCalcMonitor(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    public override void BeforeCalculate(int sheetIndex, int rowIndex, int colIndex)
    {
        if (_cancellationToken.IsCancellationRequested)
        {
            Interrupt("Cancelled");
        }
    }
}
