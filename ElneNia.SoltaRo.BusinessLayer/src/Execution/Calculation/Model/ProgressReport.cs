/*
 * Holds one snapshot of formula counts and a percentage; Merge folds several snapshots into one.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation.Model
{

    public class ProgressReport : IProgressReport
    {
        public int FormulasTotal { get; }
        public int FormulasProcessed { get; }
        public int Progress { get; }

        /// <summary>
        /// The only settable property; the rest are fixed by the constructor.
        /// </summary>
        public int FormulasInput { get; set; }

        public ProgressReport(int formulasTotal, int formulasProcessed, int formulasInput, int progress)
        {
            this.FormulasTotal = formulasTotal;
            this.FormulasProcessed = formulasProcessed;
            this.FormulasInput = formulasInput;
            this.Progress = progress;
        }

        public static ProgressReport Merge(List<ProgressReport> progressReports)
        {
            var total = progressReports.Sum(x => x.FormulasTotal);
            var processed = progressReports.Sum(x => x.FormulasProcessed);
            var input = progressReports.Sum(x => x.FormulasInput);
            // Counts are summed, but the percentage is an unweighted mean truncated to int:
            // reports at 100 and 33 give 66, whatever their totals. An empty list makes Average
            // throw InvalidOperationException.
            var progress = (int)progressReports.Select(x => x.Progress).Average();

            return new ProgressReport(total, processed, input, progress);
        }
    }

}
