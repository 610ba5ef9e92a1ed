/*
 * Hooks the RWRESIZE custom formula into the calculation pipeline. It registers the formula type
 * with the shared evaluator service and leaves input processing as a no-op. At calculation time it
 * asks the evaluator for every RWRESIZE instance it holds and runs each one's Process.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types;
using ElneNia.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService
{
    public class RWResizeCalculationService : BaseCalculationService
    {
        public RWResizeCalculationService(IEvaluatorService evaluatorService) : base(evaluatorService, 1100)
        {
        }

        public override void RegisterCustomFormulas()
        {
            _evaluatorService.RegisterCustomFormula<RWRESIZEFormula>();
        }

        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            // Returns a fresh, empty result, because no work happens during input processing.
            return new DatasourceCalculateResult();
        }


        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {

            DatasourceCalculateResult retVal = new()
            {
                WorkbookModified = false
            };

            // Runs synchronously, one formula after another. Cancellation is left to each Process
            // call, which receives the token.
            _evaluatorService.Formulas.GetFormulas<RWRESIZEFormula>().ForEach(x => x.Process(cancellationToken));

            // Returns an already completed task, since nothing here is awaited.
            return Task.FromResult<IDatasourceCalculateResult>(retVal);
        }
    }
}
