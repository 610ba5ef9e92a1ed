/*
 * Host pieces for the Pigment tests. PigmentFixture starts one server per test class from
 * model.json. Repository hands the plugin its stored connections. Evaluator is a custom Aspose
 * calculation engine and also its own formula cache. Calculation services register formula types
 * with it, and RecalcFormulas makes Aspose call Calculate for each function in the workbook. Each
 * call builds a request for a registered name, evaluates it, keeps it in the cache and returns its
 * result as the cell value.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using PigmentApi;

namespace ElneNia.SoltaRo.Plugin.Pigment.Tests;

/// <summary>Starts the Pigment stand-in once for the tests of a class.</summary>
public sealed class PigmentFixture : IAsyncLifetime
{
    public PigmentStandIn Server { get; private set; }

    public async Task InitializeAsync() =>
        Server = await PigmentStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"));

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>The host's repository of stored connections, holding the given ones.</summary>
public class Repository(params IDatasourceConnection[] connections) : IDatasourceRepositoryService
{
    public event Action OnConnectionsChanged;
    /// <summary>
    /// Lookups filter by type only and ignore enabledOnly, name and id; changes and metadata calls
    /// throw NotSupportedException.
    /// </summary>
    public bool HasConnections<T>() where T : IDatasourceConnection => connections.OfType<T>().Any();
    public List<IDatasourceConnection> GetConnections(bool enabledOnly = true) => connections.ToList();
    public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection => connections.OfType<T>().ToList();
    public T GetConnection<T>(string name = null) where T : IDatasourceConnection => connections.OfType<T>().FirstOrDefault();
    public T GetConnectionById<T>(string id) where T : class, IDatasourceConnection => connections.OfType<T>().FirstOrDefault();
    public IDatasourceConnection AddConnection(IDatasourceConnection storedConnection) => throw new NotSupportedException();
    public void Remove(string id) => throw new NotSupportedException();
    public void DeleteMetadata(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public void SetMetadata(IDatasourceConnection storedConnection, string name, object data) => throw new NotSupportedException();
    public T GetMetadata<T>(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public string GetMetadataAsText(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
}

/// <summary>
/// The host's formula evaluator, cut to what the input job needs: the workbook is calculated with
/// a custom engine that makes, loads and evaluates a request for each registered formula name.
/// </summary>
public class Evaluator : AbstractCalculationEngine, IEvaluatorService, IFormulaCache
{
    /// <summary>
    /// Factories keyed by formula name with case ignored, so a name in a cell formula matches in
    /// any casing.
    /// </summary>
    private readonly Dictionary<string, Func<FormulaRequest>> _registered = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every evaluated formula in evaluation order; the list only shrinks through Clear or
    /// RemoveFormulas.
    /// </summary>
    private readonly List<IFormulaRequest> _formulas = new();

    /// <summary>
    /// Returns this same object, so the cache and the engine share _formulas.
    /// </summary>
    public IFormulaCache Formulas => this;
    public bool WriteBackMode { get; set; }
    public bool WorkbookContainsSharedFormula { get; set; }
    public string WorkbookSharedFormulaLocation { get; set; }
    public bool EnabledTrackingSheetFlag { get; set; }
    public bool AutoRemoveSharedFormulas { get; set; }
    public List<string> GetRegisteredFormulaNames() => _registered.Keys.ToList();
    /// <summary>
    /// The key is FormulaNames of a fresh instance, and registering the same name again replaces
    /// the earlier factory. The cast goes through object because T is known only as
    /// IFormulaRequest.
    /// </summary>
    public void RegisterCustomFormula<T>() where T : IFormulaRequest, new() => _registered[new T().FormulaNames] = () => (FormulaRequest)(object)new T();
    public void SetCalcService(List<IDatasourceCalculationService> datasourceCalculationServices) { }
    /// <summary>
    /// Aspose runs this engine's Calculate for each function while the workbook is calculated.
    /// </summary>
    public void RecalcFormulas(Workbook workbook) => workbook.CalculateFormula(new CalculationOptions { CustomEngine = this });
    public void Cleanup(Workbook workbook) { }
    public void SetLogger(IArchiveLogger reportLogger) { }
    public void SetCancellationToken(CancellationToken cancellationToken) { }

    public override void Calculate(CalculationData data)
    {
        // Unregistered names return without setting a value, leaving the function to Aspose.
        if (!_registered.TryGetValue(data.FunctionName, out var create)) return;
        var formula = create();
        // Parameter values are read once and passed to Load twice, as the values and as the
        // evaluated values; GetParamText supplies their texts.
        var parameters = Enumerable.Range(0, data.ParamCount).Select(data.GetParamValue).ToList();
        formula.Load(data.ToString(), data.FunctionName, parameters, Enumerable.Range(0, data.ParamCount).Select(data.GetParamText).ToList(), parameters, data.Cell);
        formula.ParseParameters(parameters);
        formula.Evaluate();
        // Every evaluation adds a new entry, so recalculating the same cell a second time adds it
        // again.
        _formulas.Add(formula);
        data.CalculatedValue = formula.Result;
    }

    public void AddFormula(string key, IFormulaRequest formulaRequest) => _formulas.Add(formulaRequest);
    /// <summary>
    /// Searches only the FormulaRequest entries; the first with a matching Key wins, and null is
    /// returned when none matches.
    /// </summary>
    public IFormulaRequest GetFormulaByKey(string key) => _formulas.OfType<FormulaRequest>().FirstOrDefault(x => x.Key == key);
    public List<T> GetFormulas<T>() => _formulas.OfType<T>().ToList();
    public List<IFormulaRequest> GetAllFormulas() => _formulas.ToList();
    public void Clear() => _formulas.Clear();
    /// <summary>
    /// Removes every entry that the given list contains.
    /// </summary>
    public void RemoveFormulas(List<IFormulaRequest> formulaMisses) => _formulas.RemoveAll(formulaMisses.Contains);
    /// <summary>
    /// The miss count is always 0.
    /// </summary>
    public (int ResultCount, int MissCount) GetFormulaCount() => (_formulas.Count, 0);
}
