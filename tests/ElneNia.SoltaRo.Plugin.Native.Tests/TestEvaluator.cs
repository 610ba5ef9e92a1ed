/*
 * Serves as both the Aspose custom calculation engine and the evaluator and formula cache handed
 * to a plugin's calculation services. Registration fills a map from upper-cased function name to
 * request type. Each recalculation empties the cache, then creates one request per matching
 * function call, loads and parses it, evaluates it unless it is a one-time process formula, and
 * caches it. Services later reach the cached requests through Formulas, which returns this object.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Tests;

/// <summary>
/// Test helper: the host's formula evaluator (005, not built here) in its plainest form. As the
/// custom engine of a workbook calculation it creates the registered formula requests, loads them
/// with the cell's arguments and parses them; then the plugin's calculation services run in their
/// order, as the host's report calculation does.
/// </summary>
public class TestEvaluator : AbstractCalculationEngine, IEvaluatorService, IFormulaCache
{
    /// <summary>
    /// Registering the same name again replaces the earlier type.
    /// </summary>
    private readonly Dictionary<string, Type> _types = new();
    /// <summary>
    /// Holds only the requests from the latest RecalcFormulas run, in the order Aspose called
    /// Calculate.
    /// </summary>
    private readonly List<IFormulaRequest> _formulas = new();
    /// <summary>
    /// This may be null, and it is passed to every request's Initialize as it is.
    /// </summary>
    private readonly IPluginServiceProviderHostRw? _host;

    public TestEvaluator(IPluginServiceProviderHostRw? host = null) => _host = host;

    /// <summary>Registers the services' formulas, calculates the workbook and runs the services.</summary>
    public async Task Run(IPluginServiceProvider provider, Workbook workbook)
    {
        // Passing this as the evaluator is what lets the services' RegisterCustomFormulas calls
        // land in RegisterCustomFormula below.
        var services = await provider.GetCalculationServices(null!, null!, this);
        services.ForEach(x => x.RegisterCustomFormulas());
        // Recalculation must follow registration. A function missing from _types is skipped by
        // Calculate and gets no value.
        RecalcFormulas(workbook);
        // Services are sorted ascending by PreferredOrder, and each runs ProcessInput immediately
        // before its own Calculate.
        foreach (var service in services.OrderBy(x => x.PreferredOrder))
        {
            service.ProcessInput(workbook, null!, CancellationToken.None);
            await service.Calculate(workbook, null!, CancellationToken.None);
        }
    }

    public IFormulaCache Formulas => this;
    public bool WriteBackMode { get; set; }
    public bool WorkbookContainsSharedFormula { get; set; }
    public string WorkbookSharedFormulaLocation { get; set; } = "";
    public bool EnabledTrackingSheetFlag { get; set; }
    public bool AutoRemoveSharedFormulas { get; set; }
    public List<string> GetRegisteredFormulaNames() => _types.Keys.ToList();

    public void RegisterCustomFormula<T>() where T : IFormulaRequest, new()
    {
        // FormulaNames may hold several names separated by semicolons, and each is registered
        // upper-cased to the same type.
        foreach (var name in new T().FormulaNames.ToUpper().Split(';'))
            _types[name] = typeof(T);
    }

    /// <summary>
    /// These members have no effect in this evaluator.
    /// </summary>
    public void SetCalcService(List<IDatasourceCalculationService> datasourceCalculationServices) { }
    public void Cleanup(Workbook workbook) { }
    public void SetLogger(IArchiveLogger reportLogger) { }
    public void SetCancellationToken(CancellationToken cancellationToken) { }

    public void RecalcFormulas(Workbook workbook)
    {
        // The cache is cleared first so it holds only this run's requests. IgnoreError lets the
        // calculation continue past failing formulas.
        _formulas.Clear();
        workbook.CalculateFormula(new CalculationOptions { IgnoreError = true, CustomEngine = this });
    }

    public override void Calculate(CalculationData data)
    {
        // Upper-casing matches the registered keys, so function names are compared without regard
        // to case.
        var name = data.FunctionName.ToUpper();
        if (!_types.TryGetValue(name, out var type))
            return;
        // A fresh request is made for every call, through the parameterless constructor that
        // RegisterCustomFormula requires.
        var request = (IFormulaRequest)Activator.CreateInstance(type)!;
        request.Initialize(_host!, this, new List<IDatasourceCalculationService>());
        var indexes = Enumerable.Range(0, data.ParamCount).ToList();
        var raw = indexes.Select(data.GetParamValue).ToList();
        // References are resolved to their cell contents, so parsing sees values rather than
        // ranges.
        var values = raw.Select(x => x.GetLiteralValue(data.Workbook)).ToList();
        try
        {
            // The upper-cased function name fills both of the first two Load arguments.
            request.Load(name, name, raw, indexes.Select(data.GetParamText).ToList(), values, data.Cell);
            request.ParseParameters(values);
            // One-time process formulas are loaded and parsed but not evaluated during the
            // recalculation.
            if (request is not IOneTimeProcessFormula)
                request.Evaluate();
        }
        catch (Exception e)
        {
            // Any failure is stored on the request instead of stopping the workbook calculation.
            request.SetError(e);
        }
        // The request is cached even after an error, so failed requests appear in GetAllFormulas
        // too.
        _formulas.Add(request);
        data.CalculatedValue = request.Result;
    }

    public void AddFormula(string key, IFormulaRequest formulaRequest) => _formulas.Add(formulaRequest);
    /// <summary>
    /// Keys are not kept: AddFormula ignores its key, and GetFormulaByKey returns null for every
    /// key.
    /// </summary>
    public IFormulaRequest GetFormulaByKey(string key) => null!;
    public List<T> GetFormulas<T>() => _formulas.OfType<T>().ToList();
    public List<IFormulaRequest> GetAllFormulas() => _formulas.ToList();
    public void Clear() => _formulas.Clear();
    public void RemoveFormulas(List<IFormulaRequest> formulaMisses) => formulaMisses.ForEach(x => _formulas.Remove(x));
    /// <summary>
    /// The miss count is always 0, and the result count is the number of cached requests.
    /// </summary>
    public (int ResultCount, int MissCount) GetFormulaCount() => (_formulas.Count, 0);
}
