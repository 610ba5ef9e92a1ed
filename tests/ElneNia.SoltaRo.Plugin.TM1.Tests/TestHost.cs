/*
 * Acts as the host for the TM1 plugin tests. InitializeAsync starts a Tm1StandIn from model.json,
 * stores one Planning connection to it and creates the Rw service provider; DisposeAsync disposes
 * the provider before it stops the server. The IPluginServiceProviderHostRw members forward to
 * that provider, so formulas and parameters that ask the host for services reach the same provider
 * the test uses. Connections is an in-memory datasource repository and NullArchiveLogger discards
 * report logging. TestEvaluator is an Aspose.Cells custom engine that sends registered functions
 * to formula objects and caches those objects.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TM1Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Tests;

/// <summary>
/// The host's side of the plugin: the TM1 stand-in with its shipped model, a stored connection to
/// it, and the service provider that TM1FactoryProviderRw creates from the host's services.
/// </summary>
public class TestHost : IAsyncLifetime, IPluginServiceProviderHostRw
{
    public Tm1StandIn StandIn { get; private set; }
    public Connections Repository { get; } = new();
    public TM1ServiceProviderRw Provider { get; private set; }
    public ConnectionTypeEnum ApiConnectionType { get; set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the server choose its port. NewConnection reads StandIn.Port, so the server
        // has to be started before any connection is built.
        StandIn = await Tm1StandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"), 0);
        // The connection must be in Repository before a provider looks up Planning, which is why
        // it is stored before Provider is created.
        Repository.AddConnection(NewConnection("apple"));
        Provider = NewProvider();
    }

    /// <summary>A service provider as the host creates it; a new one logs on afresh.</summary>
    public TM1ServiceProviderRw NewProvider()
    {
        // Every provider gets a new container over the shared Repository, so all providers see the
        // same stored connections.
        var services = new ServiceCollection()
            .AddSingleton<IDatasourceRepositoryService>(Repository)
            .AddSingleton<ICWHarLoggingFactory>(new NullHarLoggingFactory())
            .BuildServiceProvider();
        return (TM1ServiceProviderRw)new TM1FactoryProviderRw().CreateServiceProvider(services, NullLogger.Instance);
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed while the server is still running, and only then is the server
        // stopped.
        Provider.Dispose();
        await StandIn.DisposeAsync();
    }

    /// <summary>
    /// Each call gets a new Id. If two connections with this name were stored in one repository,
    /// GetConnection's SingleOrDefault would throw. Tests therefore add only one, or use a
    /// repository of their own.
    /// </summary>
    public TM1StoredConnection NewConnection(string password) => new()
    {
        Id = Guid.NewGuid().ToString(), FriendlyName = "Planning", Enabled = true,
        Address = "127.0.0.1", Port = StandIn.Port, System = "Planning", Username = "admin", Password = password
    };

    /// <summary>
    /// Casting through object lets any T compile. The cast throws InvalidCastException when the Rw
    /// provider does not implement T.
    /// </summary>
    public T GetPluginServiceProvider<T>() where T : IPluginServiceProvider => (T)(object)Provider;
    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting) => Provider.CreateReportProvider(providerSetting, NullLogger.Instance);
    public IExportProvider CreateExportProvider(string exportId) => Provider.CreateExportProvider(exportId, NullLogger.Instance);
    /// <summary>
    /// No distributors are offered; both overloads return null.
    /// </summary>
    public IDistributor CreateDistributor(string distributorId, PropertyStorage propertyStorage = null) => null;
    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, PropertyStorage propertyStorage = null) => null;
    public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService) =>
        Provider.GetCalculationServices(jobMetadata, contactMetadata, evaluatorService);
    public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter) => Provider.ResolveApiParameter(apiParameter);
    /// <summary>
    /// Nothing is released here; cleanup happens in DisposeAsync.
    /// </summary>
    public void Dispose() { }

    /// <summary>The stored connections, found by id, by friendly name or by TM1 system name.</summary>
    public class Connections : IDatasourceRepositoryService
    {
        /// <summary>
        /// The list keeps connections in the order they were added and allows duplicates.
        /// </summary>
        private readonly List<IDatasourceConnection> _connections = new();
        public event Action OnConnectionsChanged;
        public bool HasConnections<T>() where T : IDatasourceConnection => _connections.OfType<T>().Any();
        /// <summary>
        /// With enabledOnly false, disabled connections are returned as well; by default only
        /// enabled ones are.
        /// </summary>
        public List<IDatasourceConnection> GetConnections(bool enabledOnly = true) => _connections.Where(x => x.Enabled || !enabledOnly).ToList();
        public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection => GetConnections(enabledOnly).OfType<T>().ToList();
        /// <summary>
        /// OnConnectionsChanged is raised after the list already holds the new connection. Remove
        /// raises nothing.
        /// </summary>
        public IDatasourceConnection AddConnection(IDatasourceConnection storedConnection) { _connections.Add(storedConnection); OnConnectionsChanged?.Invoke(); return storedConnection; }
        public void Remove(string id) => _connections.RemoveAll(x => x.Id == id);
        public T GetConnectionById<T>(string id) where T : class, IDatasourceConnection => _connections.FirstOrDefault(x => x.Id == id) as T;
        /// <summary>
        /// Only enabled connections of type T are searched. A null name matches every one of them,
        /// so two or more candidates make SingleOrDefault throw. A name matches FriendlyName
        /// without regard to case, or, for a TM1StoredConnection, its System; a connection named
        /// Users with System Planning is found by "planning".
        /// </summary>
        public T GetConnection<T>(string name = null) where T : IDatasourceConnection =>
            GetConnections<T>().SingleOrDefault(x => name == null || string.Equals(x.FriendlyName, name, StringComparison.OrdinalIgnoreCase)
                                                      || (x is TM1StoredConnection c && string.Equals(c.System, name, StringComparison.OrdinalIgnoreCase)));
        /// <summary>
        /// Metadata is not stored; every metadata call throws NotSupportedException.
        /// </summary>
        public void DeleteMetadata(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
        public void SetMetadata(IDatasourceConnection storedConnection, string name, object data) => throw new NotSupportedException();
        public T GetMetadata<T>(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
        public string GetMetadataAsText(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
        public Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    }
}

/// <summary>A report log that keeps nothing.</summary>
public class NullArchiveLogger : IArchiveLogger
{
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => false;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) { }
    public void LogItemDebug(string name, object data) { }
    public void LogItem(string subPath, string name, object data, bool overwrite = false) { }
    /// <summary>
    /// FlushLog completes at once, whatever wait it is given.
    /// </summary>
    public Task FlushLog(int secondsToWait = 20) => Task.CompletedTask;
}

/// <summary>
/// The host's formula evaluation in its plainest form: each call of a registered function goes to
/// its formula class, cached by cell and arguments, so that a datasource's bulk pass can fill the
/// values that the next recalculation shows.
/// </summary>
public class TestEvaluator : AbstractCalculationEngine, IEvaluatorService, IFormulaCache
{
    /// <summary>
    /// _factories maps an upper-case function name to a constructor. _cache maps a key built from
    /// sheet, cell, function name and literal arguments to the formula object that answers it.
    /// </summary>
    private readonly Dictionary<string, Func<IFormulaRequest>> _factories = new();
    private readonly Dictionary<string, IFormulaRequest> _cache = new();
    private readonly IPluginServiceProviderHostRw _host;
    private List<IDatasourceCalculationService> _services = new();

    public TestEvaluator(IPluginServiceProviderHostRw host) => _host = host;

    public IFormulaCache Formulas => this;
    public bool WriteBackMode { get; set; }
    public bool WorkbookContainsSharedFormula { get; set; }
    public string WorkbookSharedFormulaLocation { get; set; }
    public bool EnabledTrackingSheetFlag { get; set; }
    public bool AutoRemoveSharedFormulas { get; set; }

    public List<string> GetRegisteredFormulaNames() => _factories.Keys.ToList();

    public void RegisterCustomFormula<T>() where T : IFormulaRequest, new()
    {
        // FormulaNames may list several names separated by semicolons, and each one maps to the
        // same type. Names are upper-cased to match the lookup in Calculate, and registering a
        // name again replaces its earlier factory.
        foreach (var name in new T().FormulaNames.Split(';'))
            _factories[name.ToUpper()] = () => new T();
    }

    public void SetCalcService(List<IDatasourceCalculationService> services)
    {
        _services = services;
        foreach (var service in services)
        {
            service.RegisterCustomFormulas();
            // Only BaseCalculationService instances can ask for a recalculation. Each request
            // recalculates the whole workbook through this engine, and the cached formulas answer
            // with their current Result.
            if (service is BaseCalculationService calc)
                calc.OnRecalculateRequested += (book, _) => RecalcFormulas(book);
        }
    }

    /// <summary>
    /// Passing this engine as CustomEngine makes Aspose route every custom function call to
    /// Calculate below.
    /// </summary>
    public void RecalcFormulas(Workbook workbook) => workbook.CalculateFormula(new CalculationOptions { CustomEngine = this });

    public override void Calculate(CalculationData data)
    {
        // Names with no registered factory return without setting CalculatedValue, so other
        // functions are left to Aspose.
        var name = AsposeUtils.CleanUpElneNiaCustomFunctionName(data.FunctionName).ToUpper();
        if (!_factories.TryGetValue(name, out var factory)) return;
        // The raw values go to Load. The literal values, resolved against the workbook, build the
        // cache key and go to ParseParameters.
        var raw = Enumerable.Range(0, data.ParamCount).Select(data.GetParamValue).ToList();
        var values = raw.Select(x => AsposeUtils.GetLiteralValue(x, data.Workbook)).ToList();
        // An example key is Sheet1!A1=DBRW(Planning:Sales,France,Units). A recalculation with the
        // same arguments reuses the cached formula; a changed argument adds a new entry, and the
        // old one stays in the cache.
        var key = $"{data.Worksheet.Name}!{data.Cell.Name}={name}({string.Join(",", values)})";
        if (!_cache.TryGetValue(key, out var formula))
        {
            formula = factory();
            formula.Initialize(_host, this, _services);
            // The formula is cached before Load, so a formula that fails still stays in the cache
            // with its error; the SQL tests read that error back.
            _cache[key] = formula;
            try
            {
                formula.Load($"={name}()", name, raw, Enumerable.Range(0, data.ParamCount).Select(data.GetParamText).ToList(), values, data.Cell);
                formula.ParseParameters(values);
                // Evaluate runs only when the formula reports that it can. Otherwise Result stays
                // as the formula set it until a later pass fills it.
                if (formula.CanEvaluate) formula.Evaluate();
            }
            catch (Exception ex)
            {
                // Any failure in Load, parsing or evaluation is stored on the formula instead of
                // escaping from the Aspose calculation.
                formula.SetError(ex);
            }
        }
        // A cached formula is never evaluated again here; each recalculation returns its stored
        // Result.
        data.CalculatedValue = formula.Result;
    }

    public void Cleanup(Workbook workbook) { }
    public void SetLogger(IArchiveLogger reportLogger) { }
    public void SetCancellationToken(CancellationToken cancellationToken) { }

    /// <summary>
    /// AddFormula overwrites an entry with the same key.
    /// </summary>
    public void AddFormula(string key, IFormulaRequest formulaRequest) => _cache[key] = formulaRequest;
    public IFormulaRequest GetFormulaByKey(string key) => _cache.GetValueOrDefault(key);
    public List<T> GetFormulas<T>() => _cache.Values.OfType<T>().ToList();
    public List<IFormulaRequest> GetAllFormulas() => _cache.Values.ToList();
    public void Clear() => _cache.Clear();
    /// <summary>
    /// RemoveFormulas keeps everything, and GetFormulaCount counts every cached formula as a result
    /// with no misses.
    /// </summary>
    public void RemoveFormulas(List<IFormulaRequest> formulaMisses) { }
    public (int ResultCount, int MissCount) GetFormulaCount() => (_cache.Count, 0);
}
