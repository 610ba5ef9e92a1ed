/*
 * Registers four custom formula types with the evaluator and then, in Calculate, runs the
 * collected instances in a fixed order. First comes an optional debug pause taken from an
 * RWSETTING named "pause". Next, RWZERO suppressions run, rows before columns. Then RWSORT runs,
 * followed by RWPAGEBREAK. Every step reads its instances from _evaluatorService.Formulas, so
 * RegisterCustomFormulas and the evaluator's parsing must have run before Calculate finds anything
 * to process.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.BusinessLayer.Utils;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService
{
    /// <summary>
    /// The main calculation service for RW the formulas
    /// </summary>
    public class RWFormulaCalculationService : BaseCalculationService
    {
        public RWFormulaCalculationService(IEvaluatorService evaluatorService) 
            : base(evaluatorService, 1000)
        {
            
        }

        public override void RegisterCustomFormulas()
        {
            // Registration is what lets GetFormulas find instances of these types later in
            // Calculate.
            _evaluatorService.RegisterCustomFormula<RWSETTINGFormula>();
            _evaluatorService.RegisterCustomFormula<RWSORTFormula>();
            _evaluatorService.RegisterCustomFormula<RWZEROFormula>();
            _evaluatorService.RegisterCustomFormula<RWPAGEBREAKFormula>();
        }

        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            return new DatasourceCalculateResult();
        }

        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            CancellationTokenUtils.CheckCancel(cancellationToken);

            var result = new DatasourceCalculateResult();

            //process RWSETTING("Pause") formula
            //for debug purposes
            var setting = _evaluatorService.Formulas
                .GetFormulas<RWSETTINGFormula>().FirstOrDefault(x => x.Name.ToLower() == "pause");

            // The value is read as whole seconds, so "3" sleeps 3000 ms. A value that is not an
            // integer is ignored. The sleep blocks the thread and does not observe the
            // cancellation token.
            if (setting != null && int.TryParse(setting.Value, out int value))
            {
                Thread.Sleep(value * 1000);
            }

            //process RWZERO formulas
            //this needs to be done first as it greatly shapes the structure of the workbook
            var zeros = _evaluatorService.Formulas
                .GetFormulas<RWZEROFormula>();

            //rows first, process in reverse order for calc dependencies
            zeros.Where(x => x.SuppressionType == RWZeroSuppressionType.Rows)
                .OrderByDescending(x => x.Location.RowNumber)
                .ToList()
                .ForEach(x => x.Process(cancellationToken));

            //cols second, process in reverse order for calc dependencies
            zeros.Where(x => x.SuppressionType == RWZeroSuppressionType.Columns)
                .OrderByDescending(x => x.Location.ColNumber)
                .ToList()
                .ForEach(x => x.Process(cancellationToken));

            // Only RWZERO instances that actually deleted are counted; hidden and unsuppressed
            // ones are not. For example, 5 RWZEROs with 3 deletions report 3 processed out of 3
            // total.
            DataPointsProcessed = zeros.Count(x => x.DidDelete);
            DataPointsTotal = DataPointsProcessed;

            //process RWSORT formula
            //depends on RWZEROs afterward
            var sorts = _evaluatorService.Formulas
                .GetFormulas<RWSORTFormula>();

            // Sorting runs after every deletion, so each sort range applies to the already
            // reshaped sheet.
            sorts.ForEach(x => x.Process(cancellationToken));

            //process RWPAGEBREAK formulas
            var breaks = _evaluatorService.Formulas
                .GetFormulas<RWPAGEBREAKFormula>();
            breaks.ForEach(x => x.Process(cancellationToken));

            // The workbook is flagged as modified whenever any of these formulas exist, even if
            // none of them suppressed or moved anything.
            result.WorkbookModified = zeros.Any() || sorts.Any() || breaks.Any();

            return Task.FromResult((IDatasourceCalculateResult)result);
        }
    }
}
