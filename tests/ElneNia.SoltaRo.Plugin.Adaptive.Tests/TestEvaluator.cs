/*
 * Runs registered custom spreadsheet functions during an Aspose.Cells recalculation and caches the
 * formula object for each call by sheet and cell. RegisterCustomFormula stores a factory under the
 * formula's names. SetCalcService has each calculation service register its formulas and rerun
 * RecalcFormulas whenever that service asks for a recalculation. RecalcFormulas passes this object
 * in as the custom engine, so Calculate runs once per function call. Calculate builds and
 * evaluates a new formula object, stores it under "Sheet!Cell" and returns its Result to the cell.
 * The IFormulaCache members let the services read those stored objects back.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Tests;

/// <summary>
/// The host's formula evaluator, in short: a workbook recalculation hands each call of a
/// registered function to a new formula object, which is kept by its cell.
/// </summary>
public class TestEvaluator : AbstractCalculationEngine, IEvaluatorService, IFormulaCache
{
    /// <summary>
    /// Keyed by FormulaNames, so registering a second type with the same names replaces the first.
    /// </summary>
    private readonly Dictionary<string, Func<IFormulaRequest>> _registered = new();
    private readonly Dictionary<string, IFormulaRequest> _formulas = new();

    public IFormulaCache Formulas => this;
    public bool WriteBackMode { get; set; }
    public bool WorkbookContainsSharedFormula { get; set; }
    public string WorkbookSharedFormulaLocation { get; set; }
    public bool EnabledTrackingSheetFlag { get; set; }
    public bool AutoRemoveSharedFormulas { get; set; }
    public List<string> GetRegisteredFormulaNames() => _registered.Keys.ToList();
    /// <summary>
    /// A throwaway instance exists only to read FormulaNames. Calculate looks names up after
    /// upper-casing them, so a key holding lower-case letters never matches.
    /// </summary>
    public void RegisterCustomFormula<T>() where T : IFormulaRequest, new() => _registered[new T().FormulaNames] = () => new T();
    public void SetCalcService(List<IDatasourceCalculationService> datasourceCalculationServices) =>
        datasourceCalculationServices.ForEach(x => { x.RegisterCustomFormulas(); x.OnRecalculateRequested += (book, _) => RecalcFormulas(book); });
    public void RecalcFormulas(Workbook workbook) => workbook.CalculateFormula(new CalculationOptions { CustomEngine = this });
    public void Cleanup(Workbook workbook) { }
    public void SetLogger(IArchiveLogger reportLogger) { }
    public void SetCancellationToken(CancellationToken cancellationToken) { }

    public override void Calculate(CalculationData data)
    {
        var name = AsposeUtils.CleanUpElneNiaCustomFunctionName(data.FunctionName).ToUpper();
        // Unregistered functions return here, before anything is cached or CalculatedValue is set.
        if (!_registered.TryGetValue(name, out var create))
            return;
        // Raw parameter values and their literal values resolved against the workbook both go to
        // Load.
        var raw = Enumerable.Range(0, data.ParamCount).Select(data.GetParamValue).ToList();
        var values = raw.Select(x => AsposeUtils.GetLiteralValue(x, data.Workbook)).ToList();
        // The cast sits outside the try, so a registered type that is not a FormulaRequest throws
        // out of Calculate.
        var formula = (FormulaRequest)create();
        // For cell B3 on sheet "Revenue" the key is "Revenue!B3".
        var key = data.Worksheet.Name + "!" + data.Cell.Name;
        try
        {
            formula.Load(key, name, raw, Enumerable.Range(0, data.ParamCount).Select(data.GetParamText).ToList(), values, data.Cell);
            formula.ParseParameters(values);
            if (formula.CanEvaluate)
                formula.Evaluate();
        }
        catch (Exception ex)
        {
            // Failures are recorded on the formula instead of thrown, so the recalculation goes on
            // and the failed formula is still cached.
            formula.SetError(ex);
        }
        // A later recalculation of the same cell replaces the earlier object.
        _formulas[key] = formula;
        data.CalculatedValue = formula.Result;
    }

    public void AddFormula(string key, IFormulaRequest formulaRequest) => _formulas[key] = formulaRequest;
    public IFormulaRequest GetFormulaByKey(string key) => _formulas.GetValueOrDefault(key);
    public List<T> GetFormulas<T>() => _formulas.Values.OfType<T>().ToList();
    public List<IFormulaRequest> GetAllFormulas() => _formulas.Values.ToList();
    public void Clear() => _formulas.Clear();
    /// <summary>
    /// First throws InvalidOperationException when a listed formula is not cached. Matching uses
    /// reference equality.
    /// </summary>
    public void RemoveFormulas(List<IFormulaRequest> formulaMisses) => formulaMisses.ForEach(x => _formulas.Remove(_formulas.First(y => y.Value == x).Key));
    public (int ResultCount, int MissCount) GetFormulaCount() => (_formulas.Count, 0);
}
