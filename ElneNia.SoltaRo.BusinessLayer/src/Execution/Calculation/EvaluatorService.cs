/*
 * Acts as a custom Aspose.Cells calculation engine that handles calls to registered custom
 * functions and caches one formula request object per call. RecalcFormulas runs a pass: it
 * rebuilds the map from cell address to tracking id (named ranges or a tracking sheet), clears
 * cache hit flags, and lets Aspose call Calculate for each function cell in a normal pass and then
 * a dynamic-array pass. Calculate builds a key from the tracking id, function name and parameters,
 * then reuses a cached result or creates and evaluates a new request. After calculation, entries
 * not hit are pruned. SetLogger, SetCalcService and SetCancellationToken must run before
 * RecalcFormulas, because the logger starts unset.
 */
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation;

public class EvaluatorService : AbstractCalculationEngine, IEvaluatorService
{
    /// <summary>
    /// Excel error literals. CheckParameter searches parameter text for them, and Calculate writes
    /// #VALUE! when a call fails outside the request's own error handling.
    /// </summary>
    public const string CELL_VALERR = "#VALUE!";
    public const string CELL_REFERR = "#REF!";
    public const string CELL_NAMEERR = "#NAME?";
    public const string CELL_DIV0ERR = "#DIV/0!";
    public const string CELL_NUMERR = "#NUM!";
    public const string CELL_NULLERR = "#NULL!";
    public const string CELL_NAERR = "#N/A";
    /// <summary>
    /// Every tracking id starts with this prefix, and CreateTrackingMap and Cleanup select names by
    /// it.
    /// </summary>
    private const string RangeNamePrefix = "RWNR_";
    /// <summary>
    /// In tracking-sheet mode, this sheet holds one back-reference formula per tracked cell. It is
    /// looked up by name, so it must exist in that mode.
    /// </summary>
    private const string TrackingSheetName = "RW_TRACKING_SHEET_P01135809";
    /// <summary>
    /// The last column index used on the tracking sheet. Slots run from column 0 to 250, so each
    /// row holds 251 entries before wrapping to the next row.
    /// </summary>
    private const int TrackingSheetMaxColumnCount = 250;
    private readonly IPluginServiceProviderHostRw _pluginServiceProviderHost;
    private List<IDatasourceCalculationService> _datasourceCalculationServices;
    private IArchiveLogger _logger = null!;
    private int _calcPass = 0;
    private CancellationToken _cancellationToken;
    /// <summary>
    /// The next free tracking-sheet slot. It starts at 0,0 and is only advanced by
    /// CreateCellTracking.
    /// </summary>
    private int _currentCellRow;
    private int _currentCellCol;
    public bool EnabledTrackingSheetFlag { get; set; }
    public bool AutoRemoveSharedFormulas { get; set; }
    public bool WriteBackMode { get; set; }
    public bool WorkbookContainsSharedFormula { get; set; }
    public string WorkbookSharedFormulaLocation { get; set; }
    /// <summary>
    /// Makes Aspose pass built-in functions to Calculate as well. Calculate returns early for names
    /// that are not registered, leaving those functions to Aspose.
    /// </summary>
    public override bool ProcessBuiltInFunctions => true;
    /// <summary>
    /// Function names grouped by formula behaviour, filled by RegisterCustomFormula. The one-time
    /// list changes how Calculate builds the cache key.
    /// </summary>
    private readonly List<string> _oneTimeProcessFormulas = new List<string>();
    private readonly List<string> _volatileFormulas = new List<string>();
    private readonly List<string> _spillFormulas = new List<string>();
    /// <summary>
    /// Maps each upper-case function name to its formula type. The key set decides which functions
    /// Calculate handles.
    /// </summary>
    private readonly Dictionary<string, Type> _formulaFactoryMap = new Dictionary<string, Type>();
    /// <summary>
    /// Maps a quoted address such as 'Sheet1'!A1 to its tracking id. It is rebuilt from the
    /// workbook on each caching pass, so a cell keeps its id even if its address changed between
    /// passes.
    /// </summary>
    private Dictionary<string, string> _namedRangeMap = new Dictionary<string, string>();
    public IFormulaCache Formulas { get; } = new FormulaCache();
    public bool EnableCaching { get; set; } = true;

    public EvaluatorService(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        _pluginServiceProviderHost = pluginServiceProviderHost;
    }

    public void SetCalcService(List<IDatasourceCalculationService> datasourceCalculationServices)
    {
        _datasourceCalculationServices = datasourceCalculationServices;
    }

    public void SetLogger(IArchiveLogger reportLogger)
    {
        _logger = reportLogger;
    }

    public void SetCancellationToken(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    public List<string> GetRegisteredFormulaNames()
    {
        return _formulaFactoryMap.Keys.ToList();
    }

    public void RecalcFormulas(Workbook workbook)
    {
        _calcPass++;

        var stopWatch = new Stopwatch();
        stopWatch.Start();

        _logger.LogDebug($"Begin RecalcFormulas Pass# {_calcPass}");

        // With caching on, Hit is cleared so that the prune step keeps only entries touched in
        // this pass. With caching off, the cache is emptied, so entries live for one pass only.
        if (EnableCaching)
        {
            _logger.LogDebug("Create Named Range Map");
            CreateTrackingMap(workbook);
            var mapText =  _namedRangeMap.Select(x => x.Value + "=" + x.Key).ToDelimitedList(Environment.NewLine);
            _logger.LogItemDebug($"Tracking Map {_calcPass}.txt", mapText);
            
            _logger.LogDebug($"Reset Cache Hit - {_namedRangeMap.Count} Ranges");
            Formulas.GetAllFormulas().ForEach(x => x.Hit = false);
        }
        else
        {
            Formulas.Clear();
        }

        _logger.LogDebug("Calc Workbook - Begin");
        // IgnoreError keeps a failing cell from aborting the pass. CustomEngine routes function
        // calls through Calculate, and the monitor carries the cancellation token.
        workbook.CalculateFormula(new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = this,
            CalculationMonitor = new EvaluatorCalcMonitor(_cancellationToken)
        });
        _logger.LogDebug("Calc Workbook - End");


        _logger.LogDebug("Calc Workbook Spill Formulas - Begin");
        // Dynamic array formulas are recalculated through the same engine. Calls whose keys match
        // entries created in the first pass reuse those entries.
        workbook.RefreshDynamicArrayFormulas(true, new CalculationOptions
        {
            IgnoreError = true,
            CustomEngine = this,
            CalculationMonitor = new EvaluatorCalcMonitor(_cancellationToken)
        });
        _logger.LogDebug("Calc Workbook Spill Formulas - End");

        // Update WorkbookContainsSharedFormula
        var sharedFormulas = Formulas.GetAllFormulas()
            .Where(x => x.IsSharedFormula && x is IOneTimeProcessFormula)
            .ToList();
        // Reports whether any one-time formula sits in a shared formula, and lists their addresses
        // joined with ", ".
        WorkbookContainsSharedFormula = sharedFormulas.Any();
        WorkbookSharedFormulaLocation = sharedFormulas.Select(x => x.Location.Address).ToDelimitedList(", ");

        if (EnableCaching)
        {
            _logger.LogDebug("Prune Cache");
            // Stale entries are those whose cells did not call the function in this pass, for
            // example after the formula was deleted.
            var stale = Formulas.GetAllFormulas().Where(x => !x.Hit).ToList();
            Formulas.RemoveFormulas(stale);
        }

        stopWatch.Stop();
        _logger.LogDebug($"End RecalcFormulas Pass# {_calcPass} - Elapsed {stopWatch.Elapsed.TotalSeconds} seconds.");
    }

    public override void Calculate(CalculationData data)
    {
        var initialLocation = string.Empty;
        var initialFormula = string.Empty;
        var rangeName = string.Empty;
        try
        {
            // After the cleanup call, the name is upper-cased and add-in prefixes are removed. For
            // example, _xll.abc.def becomes ABC.DEF and then ABC_DEF, which is the form used as a
            // key in _formulaFactoryMap.
            var rw_keyz = AsposeUtils.CleanUpElneNiaCustomFunctionName(data.FunctionName)
                .ToUpper()
                .Replace("_XLL.", "")
                .Replace("_XLDUDF_", "")
                .Replace(".", "_");
            // Unregistered functions return without setting CalculatedValue.
            if (_formulaFactoryMap.ContainsKey(rw_keyz) == false)
            {
                return;
            }

            if (data.Workbook == null || data.Worksheet == null || data.Cell == null)
            {
                throw new Exception("Missing required, workbook, worksheet or cell");
            }

            initialLocation = CreateCellAddress(data.Cell);

            if (EnableCaching)
            {
                // Looks up the cell's tracking id, or creates one and records it in the map.
                rangeName = _namedRangeMap.GetValueOrNull(initialLocation) ?? CreateCellTracking(data.Cell);
            }
            else
            {
                // Without caching, the plain address is the key prefix, so a cell whose address
                // changes gets a new key.
                rangeName = initialLocation;
            }

            // For each parameter, three forms are kept: the value, its formula text, and the value
            // resolved through GetLiteralValue.
            var indexes = Enumerable.Range(0, data.ParamCount).ToList();
            var rawParameters = indexes.Select(data.GetParamValue).ToList();
            var rawParameterLiterals = indexes.Select(data.GetParamText).ToList();
            var parameters = rawParameters.Select(x => AsposeUtils.GetLiteralValue(x, data.Workbook))
                .ToList();

            // Each parameter is quoted after conversion. For example, 2024 and Q1 give
            // =NAME("2024", "Q1"). An array becomes one quoted string with its items joined by ",
            // ", and null becomes "".
            var joinedParameters = parameters.Select(x => $"\"{GetStringFromParameterValue(x)}\"").ToDelimitedList(", ");
            initialFormula = $"={rw_keyz}({joinedParameters})";
            var formulaKey = $"{rangeName}={rw_keyz}({joinedParameters})";
            if (_oneTimeProcessFormulas.Contains(rw_keyz))
            {
                // One-time formulas leave parameters out of the key, so a parameter change still
                // finds the same cache entry.
                formulaKey = $"{rangeName}={rw_keyz}()";
            }

            var cachedFormula = Formulas.GetFormulaByKey(formulaKey);
            // A cached entry is reused unless it is a one-time formula not yet processed or a
            // volatile formula. Those go through the creation path again.
            var processCondition = cachedFormula is IOneTimeProcessFormula && !cachedFormula.Processed;
            processCondition |= cachedFormula is IVolatileFormula;
            if (cachedFormula != null && processCondition == false)
            {
                // These formulas are reloaded with the current parameters, but the returned value
                // is still the cached Result, with no new evaluation.
                if (cachedFormula is IUpdateParametersFormula uof)
                {
                    cachedFormula.Load(initialFormula, rw_keyz, rawParameters, rawParameterLiterals, parameters, data.Cell);
                    uof.UpdateParameters(parameters);
                }

                cachedFormula.Hit = true;
                cachedFormula.UpdateLocation(data.Cell);
                data.CalculatedValue = cachedFormula.Result;
            }
            else
            {
                var formulaRequest = CreateFormulaRequest(rw_keyz, formulaKey);
                formulaRequest.Hit = true;
                // The request is cached before it is loaded. If loading or evaluating fails, an
                // entry holding the error result stays cached and is reused on later passes.
                Formulas.AddFormula(formulaKey, formulaRequest);

                try
                {
                    formulaRequest.Load(initialFormula, rw_keyz, rawParameters, rawParameterLiterals, parameters,
                        data.Cell);
                    // An error literal in any parameter becomes an error on the request. One-time
                    // formulas ignore these checks.
                    var exceptions = parameters.Select(CheckParameter).Where(x => x != null).ToList();
                    if (formulaRequest is not IOneTimeProcessFormula)
                    {
                        if (exceptions.Any())
                        {
                            exceptions.ForEach(x => formulaRequest.SetError(x));
                        }
                    }

                    formulaRequest.ParseParameters(parameters);
                    // One-time formulas are never evaluated in this method; they only load and
                    // parse their parameters here.
                    if (formulaRequest.CanEvaluate && formulaRequest is not IOneTimeProcessFormula)
                    {
                        formulaRequest.Evaluate();
                    }
                }
                catch (Exception err)
                {
                    formulaRequest.SetError(err);
                }

                data.CalculatedValue = formulaRequest.Result;
            }
        }
        catch (Exception err)
        {
            // This covers failures outside the inner try, including a missing workbook, worksheet
            // or cell.
            data.CalculatedValue = CELL_VALERR;
            _logger.LogError(err, $"  Calc (EXCEPTION!): {initialLocation}{initialFormula} - Range:{rangeName}");
        }
    }

    protected static Exception? CheckParameter(object parameter)
    {
        // The first match in the order below wins. For example, text containing both #N/A and
        // #DIV/0! gives the Div0 exception. Null gives null.
        var parameterString = parameter?.ToString();

        if (parameterString == null)
            return null; 
        
        if (parameterString.Contains(CELL_VALERR))
            return new InvalidParametersValueErrorException();
        if (parameterString.Contains(CELL_DIV0ERR))
            return new InvalidParametersDiv0ErrorException();
        if (parameterString.Contains(CELL_NAERR))
            return new InvalidParametersNaErrorException();
        if (parameterString.Contains(CELL_NAMEERR))
            return new InvalidParametersNameErrorException();
        if (parameterString.Contains(CELL_NULLERR))
            return new InvalidParametersNullErrorException();
        if (parameterString.Contains(CELL_NUMERR))
            return new InvalidParametersNumErrorException();
        if (parameterString.Contains(CELL_REFERR))
            return new InvalidParametersRefErrorException();

        return null;
    }

    private IFormulaRequest CreateFormulaRequest(string functionNameUpper, string formulaKey)
    {
        IFormulaRequest formulaRequest;

        // DBR and DBRW always get DBRFormula regardless of the type they are mapped to, but they
        // still need to be registered to get past the check in Calculate.
        if (functionNameUpper == "DBR" || functionNameUpper == "DBRW")
        {
            formulaRequest = new DBRFormula();
        }
        else
        {
            var formulaType = _formulaFactoryMap[functionNameUpper];

            formulaRequest = Activator.CreateInstance(formulaType) as IFormulaRequest;
            if (formulaRequest == null)
            {
                throw new Exception($"Type {formulaType.Name} doesn't implement {nameof(IFormulaRequest)}");
            }
        }

        // The request is initialized with the host, this engine and the calculation services
        // before its key is set.
        formulaRequest.Initialize(_pluginServiceProviderHost, this, _datasourceCalculationServices);
        formulaRequest.Key = formulaKey;

        return formulaRequest;
    }

    private void CreateTrackingMap(Workbook workbook)
    {
        // In named-range mode, each prefixed name maps the address of its first cell to the name.
        // A later name for the same cell overwrites an earlier one.
        if (!EnabledTrackingSheetFlag)
        {
            var namedRanges = workbook.Worksheets.GetNamedRanges()
                ?.Where(x => x.Name.StartsWith(RangeNamePrefix)).ToList();
            if (namedRanges == null)
                namedRanges = [];

            _namedRangeMap = new Dictionary<string, string>();
            foreach (var namedRange in namedRanges)
            {
                var cell = namedRange.GetCellOrNull(0, 0);
                if (cell != null)
                {
                    var cellAddress = CreateCellAddress(cell);
                    _namedRangeMap[cellAddress] = namedRange.Name;
                }
            }
        }
        else
        {
            _namedRangeMap = new Dictionary<string, string>();
            var trackingSheet = workbook.Worksheets[TrackingSheetName];
            // MaxDataRow and MaxDataColumn are -1 on an empty sheet, which gives zero counts and
            // an early return.
            var rowCount = trackingSheet.Cells.MaxDataRow + 1;
            var colCount = trackingSheet.Cells.MaxDataColumn + 1;
            if (rowCount <= 0 || colCount <= 0)
            {
                return;
            }

            var cells = trackingSheet.Cells.CreateRange(0, 0, rowCount, colCount);
            foreach (var row in cells)
        {
            try
            {

                var cell = (Cell)row;
                if (cell.IsFormula == false)
                    continue;

                var formula = cell.Formula;
                // Skips back-references that have turned into #REF!.
                if (formula.Contains("REF")) // #REF!
                    continue;

                // Strips the quoting from the back-reference. For example, ='It''s'!B2 becomes
                // It####s!B2 and then It's!B2, which splits into It's and B2 and is rebuilt as
                // 'It''s'!B2.
                var parts = formula.TrimStart('=').Replace("''", "####").Replace("'", "")
                    .Replace("####", "'").Split('!');
                if (parts.Length != 2)
                    continue;
                var cellLocation = CreateCellAddress(parts[0], parts[1]);
                var cellAddress = CreateTrackingId(cell.Row, cell.Column);
                // Add throws on a duplicate address. The catch below skips that cell, and the
                // first entry is kept.
                _namedRangeMap.Add(cellLocation, cellAddress);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns an existing non-empty id for the cell. Otherwise it allocates one and records it in
    /// the map before touching the workbook.
    /// </summary>
    private string CreateCellTracking(Cell cell)
    {
        var worksheet = cell.Worksheet;
        var workbook = worksheet.Workbook;
        var originalCellLocation = CreateCellAddress(cell);
        var currentValue = _namedRangeMap.GetValueOrNull(originalCellLocation);
        if (!String.IsNullOrEmpty(currentValue))
        {
            return currentValue;
        }

        var cellAddress = CreateTrackingId(_currentCellRow, _currentCellCol);
        _namedRangeMap[originalCellLocation] = cellAddress;

        if (!EnabledTrackingSheetFlag)
        {
            // In named-range mode, the tracking id is the name of a new range over the single
            // cell.
            worksheet.Cells.CreateRange(cell.Name).Name = cellAddress;
        }
        else
        {
            // In tracking-sheet mode, the back-reference is written without parsing into the next
            // free slot, and the slot then advances, wrapping after column 250.
            workbook
                .Worksheets[TrackingSheetName]
                .Cells[_currentCellRow, _currentCellCol]
                .SetFormula("=" + originalCellLocation,
                    new FormulaParseOptions() { CheckAddIn = false, Parse = false }, null);
            _currentCellCol++;
            if (_currentCellCol > TrackingSheetMaxColumnCount)
            {
                _currentCellCol = 0;
                _currentCellRow++;
            }
        }

        return cellAddress;
    }

    private string CreateTrackingId(int row, int col)
    {
        // Named-range ids use a GUID without dashes, so each call gives a new name. Tracking-sheet
        // ids follow the slot, for example RWNR_3_17.
        if (!EnabledTrackingSheetFlag)
        {
            return $"{RangeNamePrefix}{Guid.NewGuid().ToString().Replace("-", "")}";
        }

        return $"{RangeNamePrefix}{row}_{col}";
    }

    private string CreateCellAddress(Cell cell)
    {
        return CreateCellAddress(cell.Worksheet.Name, cell.Name);
    }

    private string CreateCellAddress(string sheetName, string cellName)
    {
        // The sheet name is always quoted, with embedded quotes doubled. For example, O'Neil and
        // A1 give 'O''Neil'!A1, the same form that CreateTrackingMap rebuilds.
        return "'" + sheetName.Replace("'", "''") + "'!" + cellName;
    }

    public void Cleanup(Workbook workbook)
    {
        // Only named-range mode is cleaned up; the tracking sheet and its formulas are left in the
        // workbook.
        if (!EnabledTrackingSheetFlag)
        {
            var trackingNames = workbook.Worksheets.Names
                .Select(n => n.Text)
                .Where(n => n.StartsWith(RangeNamePrefix))
                .ToArray() 
                ?? Array.Empty<string>();
            
            _logger.LogDebug($"Begin RemoveNamedRanges - {trackingNames.Length} Named Ranges");

            var stopWatch = new Stopwatch();
            stopWatch.Start();
            
            workbook.Worksheets.Names.Remove(trackingNames);
            
            stopWatch.Stop();
            _logger.LogDebug($"End RemoveNamedRanges - Elapsed {stopWatch.Elapsed.TotalSeconds} seconds.");
        }
    }

    /// <summary>
    /// The formula name argument is case sensitive.
    /// Always use upper case.
    /// </summary>
    public void RegisterCustomFormula<T>() where T : IFormulaRequest, new()
    {
        var instance = new T();
        // FormulaNames is a semicolon-separated list that is upper-cased before splitting, so
        // Foo;bar registers FOO and BAR. Registering the same name again replaces its type.
        var names = instance.FormulaNames.ToUpper().Split(';');
        foreach (var name in names)
        {
            _formulaFactoryMap[name] = typeof(T);
            if (instance is IOneTimeProcessFormula)
            {
                _oneTimeProcessFormulas.Add(name);
            }

            if (instance is IVolatileFormula)
            {
                _volatileFormulas.Add(name);
            }

            if (instance is ISpillFormula)
            {
                _spillFormulas.Add(name);
            }
        }
    }

    /// <summary>
    /// Arrays and List&lt;object&gt; values are joined with ", ". Null returns null, which becomes
    /// empty text in the formula key.
    /// </summary>
    private string GetStringFromParameterValue(object obj)
    {
        if (obj is object[] arr)
        {
            return arr.ToDelimitedList(", ");
        }
        if (obj is List<object> list)
        {
            return list.ToDelimitedList(", ");
        }
        if (obj == null)
        {
            return null;
        }

        return obj.ToString();
    }
}
