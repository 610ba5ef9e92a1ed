/*
 * Refreshes a workbook's external links as a calculation step and registers no custom formulas of
 * its own. ProcessInput returns an empty result, so all the work happens in Calculate. Calculate
 * reports the workbook as modified exactly when it has external links, and only then asks Aspose
 * to update the linked data sources.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService
{
    public class RWExternalCalculationService : BaseCalculationService
    {
        public RWExternalCalculationService(IEvaluatorService evaluatorService) 
            : base(evaluatorService, 100)
        {

        }

        public override void RegisterCustomFormulas()
        {

        }

        public override DatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            return new DatasourceCalculateResult();
        }

        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the workbook is touched, and nothing later in
            // this method checks it again.
            CancellationTokenUtils.CheckCancel(cancellationToken);

            var result = new DatasourceCalculateResult();

            var hasLinks = workbook.HasExternalLinks();
            // A workbook without external links reports itself unmodified and skips the refresh
            // entirely.
            result.WorkbookModified = hasLinks;
            if (hasLinks)
            {
                //refresh data from linked data sources
                var links = workbook.Worksheets.ExternalLinks;
                for (var i = 0; i < workbook.Worksheets.ExternalLinks.Count; i++)
                {
                    var externalLink = links[i];
                    var ds = externalLink.DataSource;
                }
                // The update is given an empty array rather than any opened source workbooks.
                workbook.UpdateLinkedDataSource(new Workbook[0]);
            }

            // No asynchronous work happens here, so the result is returned as an already completed
            // task.
            return Task.FromResult((IDatasourceCalculateResult)result);
        }
    }
}
