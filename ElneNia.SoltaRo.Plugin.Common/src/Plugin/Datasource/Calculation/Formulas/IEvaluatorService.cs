/*
 * Contract for the service that recalculates custom formulas in an Aspose.Cells workbook. It holds
 * a formula cache and registers formula request types, and it takes the calculation services, a
 * logger and a cancellation token. It also exposes flags for write-back and shared formulas, and
 * RecalcFormulas and Cleanup each take the workbook to act on.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using System.Collections.Generic;
using Aspose.Cells;
using System.Threading;


namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface IEvaluatorService
    {
        IFormulaCache Formulas { get; }
        bool WriteBackMode { get; set; }
        bool WorkbookContainsSharedFormula { get; set; }
        string WorkbookSharedFormulaLocation { get; set; }
        bool EnabledTrackingSheetFlag { get; set; }
        bool AutoRemoveSharedFormulas { get; set; }

        List<string> GetRegisteredFormulaNames();

        /// <summary>
        /// The new() constraint lets a formula type be registered by type alone, so an instance can
        /// be created without constructor arguments.
        /// </summary>
        void RegisterCustomFormula<T>() where T : IFormulaRequest, new();

        void SetCalcService(List<IDatasourceCalculationService> datasourceCalculationServices);

        void RecalcFormulas(Workbook workbook);

        void Cleanup(Workbook workbook);

        void SetLogger(IArchiveLogger reportLogger);
        void SetCancellationToken(CancellationToken cancellationToken);
    }
}
