namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using System.Text;

/// <summary>
/// Represents a formula request with evaluation, parameter handling, and error tracking.
/// </summary>
public abstract class FormulaRequest : IFormulaRequest
{
    public const string CELL_VALERR = "#VALUE!";
    public const string CELL_REFERR = "#REF!";
    public const string CELL_NAMEERR = "#NAME?";
    public const string CELL_DIV0ERR = "#DIV/0!";
    public const string CELL_NUMERR = "#NUM!";
    public const string CELL_NULLERR = "#NULL!";
    public const string CELL_NAERR = "#N/A";
    
    /// <summary>Formula names to call this formula object.</summary>
    public abstract string FormulaNames { get; }
    /// <summary>Parses parameters from the given list of objects.</summary>
    /// <param name="parameters">The list of parameter objects.</param>
    public abstract void ParseParameters(List<object> parameters);
    /// <summary>Evaluates result from the cell references and parameter values.</summary>
    public abstract void Evaluate();

    /// <summary>The application services required by the formula..</summary>
    protected IPluginServiceProviderHostRw PluginServiceProviderHost { get; set; }
    /// <summary>The evaluator service for nested and external calculations.</summary>
    protected IEvaluatorService EvaluatorService { get; set; }
    /// <summary>A list of datasource calculation services for datasource formulas only.</summary>
    protected List<IDatasourceCalculationService> DatasourceCalculationServices { get; set; }

    /// <summary>Gets the function name.</summary>
    public string FunctionName { get; private set; }
    /// <summary>A list of parameter formula strings.</summary>
    public List<string> ParameterFormulas { get; set; }
    /// <summary>A list of parameter objects.</summary>
    public List<object> ParameterObjects { get; set; }
    /// <summary>A list of parameter values.</summary>
    public List<object> ParameterValues { get; set; }
    /// <summary>Contains a descriptive message about the execution results of the formula.</summary>
    public string FormulaLog { get; set; }
    /// <summary>Gets or sets a unique key to identify the formula.</summary>
    public string Key { get; set; }
    /// <summary>Gets the cell formula string.</summary>
    public string CellFormula { get; set; }
    /// <summary>Gets the cell location.</summary>
    public ICellLocation Location { get; set; }
    /// <summary>Indicates whether the formula request was processed successfully.</summary>
    public bool Hit { get; set; }
    /// <summary>Gets the default value to return in case of an error.</summary>
    public object DefaultValue { get; protected set; } = string.Empty;
    /// <summary>Gets the result of the formula evaluation.</summary>
    public object Result { get; private set; }
    /// <summary>Indicates whether the formula evaluation was successful.</summary>
    public bool IsSuccess
    {
        // True before any evaluation, since IsError starts false.
        get { return !IsError; }
    }
    /// <summary>Indicates whether the formula evaluation encountered an error.</summary>
    public bool IsError { get; private set; }
    /// <summary>Indicates whether the formula evaluation had warnings.</summary>
    public bool HasWarnings { get; protected set; }
    /// <summary>Indicates whether the formula request has been processed.</summary>
    public bool Processed { get; set; }
    /// <summary>Indicates whether the formula request is for an input cell.</summary>
    public bool IsInputFormula { get; set; }
    /// <summary>Indicates whether the formula should be included in the formula count.</summary>
    public bool IncludeInFormulaCount { get; set; } = true;
    /// <summary>Gets the error message if the formula evaluation failed.</summary>
    public string ErrorMessage { get; private set; }
    /// <summary>List of found warning messages.</summary>
    public List<string> WarningMessages { get; } = new List<string>();
    /// <summary>List of found warning exceptions.</summary>
    public List<Exception> WarningExceptions { get; } = new List<Exception>();
    /// <summary>Gets the evaluation exception.</summary>
    public Exception Exception { get; private set; }
    /// <summary>Gets the missing server name that caused a missing server exception.</summary>
    public string MissingServerName
    {
        // Null when there is no exception or it is of another type.
        get { return (Exception as MissingServerException)?.ServerName; }
    }
    /// <summary>Indicates whether the formula evaluation failed due to a missing server.</summary>
    public bool IsMissingServer
    {
        get { return Exception is MissingServerException; }
    }
    /// <summary>Indicates whether the formula evaluation was the root-cause of an issue.</summary>
    public bool RootCauseError
    {
        // A formula is a root cause only when none of its referenced cells already hold an error
        // and its failure did not come from a #VALUE! parameter, so the report can blame the first
        // failing cell instead of every dependant.
        get { return InvalidReferences.Count == 0 && !(Exception is InvalidParametersValueErrorException); }
    }
    /// <summary>List of invalid reference cell locations.</summary>
    public List<string> InvalidReferences { get; private set; }
    
    /// <summary>
    /// Gets a value indicating whether the evaluation can be performed.
    /// </summary>
    public bool CanEvaluate { get; private set; } = true;

    /// <summary>Indicates whether or not this is a shared formula.</summary>
    public bool IsSharedFormula { get; set; }

    /// <summary>
    /// Initializes the formula request with a calculation service.
    /// </summary>
    /// <param name="pluginServiceProviderHost">The plugin service provider host object.</param>
    /// <param name="evaluatorService">The evaluator service for external REST API calls.</param>
    /// <param name="datasourceCalculationServices">
    /// A list of datasource calculation services for datasource formulas only.</param>
    public void Initialize(
        IPluginServiceProviderHostRw pluginServiceProviderHost, IEvaluatorService evaluatorService,
        List<IDatasourceCalculationService> datasourceCalculationServices)
    {
        PluginServiceProviderHost = pluginServiceProviderHost;
        EvaluatorService = evaluatorService;
        DatasourceCalculationServices = datasourceCalculationServices;
    }

    /// <summary>
    /// Initializes the formula request with a calculation service.
    /// </summary>
    /// <param name="formulaLog">The string that was logged.</param>
    /// <param name="functionName">The function name.</param>
    /// <param name="parameters">A list of parameter objects from Aspose.</param>
    /// <param name="parameterFormulas">A list of parameter formula strings.</param>
    /// <param name="parameterValues">A list of evaluated parameter values.</param>
    /// <param name="cell">The Aspose cell object</param>
    public void Load(
        string formulaLog, string functionName, List<object> parameters, List<string> parameterFormulas, 
        List<object> parameterValues, Cell cell)
    {
        // A call counts as "this cell" only when the cell has a formula whose upper-cased text
        // lacks the function name, so the function name must be upper case to match; a cell with
        // no formula is never "this cell".
        var isThisCell = cell.Formula != null && !cell.Formula.ToUpper().Contains(functionName);

        this.FunctionName = functionName;
        this.ParameterFormulas = parameterFormulas;
        this.ParameterObjects = parameters;
        this.ParameterValues = parameterValues;
        this.Location = new CellLocation(cell.Worksheet.Workbook, cell.Worksheet, cell, isThisCell);
        this.FormulaLog = formulaLog;
        this.IsSharedFormula = cell.IsSharedFormula;
        this.CellFormula = cell.Formula;
        
        // Copied to a local so the filter lambda reads the location just built above.
        var loc = Location;
        // Only area parameters are checked; a referenced cell whose literal value contains #VALUE!
        // or #N/A is recorded by its sheet and top-left address, while literal values and a null
        // literal are treated as fine.
        InvalidReferences = parameters.OfType<ReferredArea>().Where(x =>
            {
                // Get parameter cell formulas (if missing server etc)
                // Ignore all literal values.
                var literalValue = x.GetLiteralValue(loc.Workbook)?.ToString();
                return !IsCellOk(literalValue);
            })
            .Select(x => AsposeUtils.GetLocationName(x.SheetName, x.StartRow, x.StartColumn)).ToList();
    }
    
    /// <summary>Lists all invalid references in the formula parameters.</summary>
    public List<string> GetInvalidReferences()
    {
        // Get parameter cells only.
        return ParameterObjects.OfType<ReferredArea>().Where(x =>
            {
                // Ignore all literal values.
                var literalValue = x.GetLiteralValue(Location.Workbook)?.ToString();
                return !IsCellOk(literalValue);
            })
            .Select(x => AsposeUtils.GetLocationName(x.SheetName, x.StartRow, x.StartColumn)).ToList();
    }
    
    /// <summary>Updates the location of the formula request.</summary>
    public void UpdateLocation(Cell cell)
    {
        // Same "this cell" rule as Load, using the function name stored there; Load must run first
        // or FunctionName is null.
        var isThisCell = cell.Formula != null && !cell.Formula.ToUpper().Contains(FunctionName);
        this.Location = new CellLocation(cell.Worksheet.Workbook, cell.Worksheet, cell, isThisCell);
    }

    /// <summary>
    /// Initializes the formula request for a unit test.
    /// </summary>
    /// <param name="args">A list of arguments, first being a mock workbook object.</param>
    public void LoadForUnitTest(params object[] args)
    {
        // Only sets ParameterObjects; Location and InvalidReferences stay unset, so WriteReport
        // and GetInvalidReferences cannot be used after this alone.
        ParameterObjects = args.ToList();
    }

    /// <summary>
    /// Writes a line to the report StringBuilder.
    /// </summary>
    /// <param name="sb">The StringBuilder to write to.</param>
    public void WriteReport(StringBuilder sb)
    {
        var result = IsError ? "Error" : "Success";

        // InvalidReferences must be set by Load first, otherwise this count throws.
        if (InvalidReferences.Count > 0 || IsError || HasWarnings)
        {
            // Invalid reference (in parameters) issue - for both errors and warnings.
            if (IsError && InvalidReferences.Count == 0)
            {
                // Assume ref error is from the dependent parameters
                sb.AppendLine($"{Location.Address,-15} {result,-10} {ErrorMessage} {FormulaLog}");
            
                // Write any warnings with these errors.
                foreach (var warning in WarningMessages)
                    sb.AppendLine($"{Location.Address,-15} {"Error",-15} {warning} {FormulaLog}");
            }
            
            // Reference errors are written only when there are no warnings, so a formula with both
            // bad references and warnings shows just the warnings.
            if (InvalidReferences.Count > 0 && HasWarnings == false)
                sb.AppendLine($"{Location.Address,-15} {"Ref Error",-10} {string.Join(", ", InvalidReferences)} {FormulaLog}");
            
            // Write any warning without errors.
            if (HasWarnings && !IsError)
            {
                foreach (var warning in WarningMessages)
                    sb.AppendLine($"{Location.Address,-15} {"Warning",-10} {warning} {FormulaLog}");
            }
        }
        else
        {
            // Write value to log
            var resultString = Result?.ToString() ?? "";
            // Numeric results are masked to the same number of characters when masking is on, e.g.
            // 1234.5 becomes "xxxxxx"; non-numeric results are always written in full.
            if (IsNumber(Result) && Globals.MASK_VALUES_FOR_LOGGING && IsNumber(Result))
                resultString = new string('x', resultString.Length);

            sb.AppendLine($"{Location.Address,-15} {result,-10} {resultString,-40} {FormulaLog}");
        }
    }

    /// <summary>
    /// Sets the result value of the formula evaluation.
    /// Clears any exceptions and error messages.
    /// </summary>
    /// <param name="value">The result value.</param>
    public void SetValue(object value)
    {
        // Clearing the error state here lets a later success overwrite an earlier failure;
        // warnings are left as they are.
        Result = value;
        Exception = null;
        ErrorMessage = null;
        IsError = false;
        Processed = true;
    }

    /// <summary>
    /// Sets an error and the result value to the ' #REF!' value.
    /// Sets the Is Error flag to true and includes the exception error message.
    /// </summary>
    /// <param name="ex">The exception that represents the error.</param>
    public void SetError(Exception ex)
    {
        Exception = ex;
        // Only an unsupported function gives #NAME?; every other failure gives #VALUE!, whatever
        // the summary says.
        Result = ex is FunctionNotSupportedException ? CELL_NAMEERR : CELL_VALERR;
        // With no inner exception this leaves a trailing space, e.g. "Bad input ".
        ErrorMessage = ex?.Message + " " + ex?.InnerException?.Message;
        IsError = true;
        Processed = true;
    }

    /// <summary>Outputs a string formatted with [cell address] [formula name]=[value] [error message].</summary>
    public override string ToString()
    {
        return $"{Location?.Address} {FunctionName}={Result} {ErrorMessage}";
    }
    
    // Warnings
    
    /// <summary>
    /// Clears all warnings.
    /// </summary>
    public void ClearWarnings()
    {
        WarningExceptions.Clear();
        WarningMessages.Clear();
        HasWarnings = false;
    }

    /// <summary>
    /// Adds a warning to the list of warnings without a formula exception.
    /// </summary>
    /// <param name="errMsg">The error message.</param>
    public void AddWarning(string errMsg = "")
    {
        AddWarningToFormulaRequest(new Exception(errMsg));
    }
    
    /// <summary>
    /// Adds an exception warning to the list of warnings.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public void AddWarning(Exception ex)
    {
        AddWarningToFormulaRequest(ex);
    }
    
    /// <summary>
    /// Adds an exception warning to the list of warnings.
    /// The formula evaluation should not continue and the result value will be set to the default value value.
    /// </summary>
    /// <param name="errMsg">The error message.</param>
    public void AddWarningAndStopEvaluation(string errMsg = "")
    {
        AddWarningToFormulaRequest(new Exception(errMsg), true);
    }

    /// <summary>
    /// Adds an exception warning to the list of warnings.
    /// The formula evaluation should not continue and the result value will be set to the default value value.
    /// </summary>
    /// <param name="ex">The exception.</param>
    public void AddWarningAndStopEvaluation(Exception ex) 
    {
        AddWarningToFormulaRequest(ex, true);
    }

    /// <summary>
    /// Adds a warning to the list of warnings.
    /// </summary>
    /// <param name="ex">The exception.</param>
    /// <param name="skipFurtherEvaluation">A flag to indicate whether the formula evaluation should skip.</param>
    private void AddWarningToFormulaRequest(Exception ex, bool skipFurtherEvaluation = false)
    {
        WarningExceptions.Add(ex);
        WarningMessages.Add(ex.Message);
        HasWarnings = true;

        // Stopping records the default value as a successful result and blocks further evaluation,
        // so the formula still reports as a success with a warning.
        if (skipFurtherEvaluation)
        {
            this.SetValue(DefaultValue);
            CanEvaluate = false;
        }
    }

    /// <summary>
    /// Indicates whether a cell is ok to evaluate (without Excel errors).
    /// </summary>
    /// <param name="value">The cell value (or formula as a string).</param>
    /// <returns>True, when the cell can be evaluated, otherwise false.</returns>
    private static bool IsCellOk(string value)
    {
        if (value == null)
            return true;
        
        // Only #VALUE! and #N/A mark a cell as not ok, and they match anywhere in the text, so a
        // formula string that contains one also fails.
        return 
            !(value.Contains(CELL_VALERR) || value.Contains(CELL_NAERR));
    }
    
    // Parameter Checks
    
    /// <summary>
    /// Check for too many certain formula parameters and throw an exception when found.
    /// </summary>
    /// <param name="maxParams">The maximum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public void CheckForTooManyParametersAndThrowException(int maxParams, int paramCount)
    {
        CheckForTooManyParameters(maxParams, paramCount, true);
    }
    
    /// <summary>
    /// Check for too many certain formula parameters and adds a warning when found.
    /// </summary>
    /// <param name="maxParams">The maximum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public bool CheckForTooManyParametersAndIssueWarning(
        int maxParams, int paramCount)
    {
        return CheckForTooManyParameters(maxParams, paramCount, false, false);
    }

    /// <summary>
    /// Check for too many certain formula parameters and adds a warning when found.
    /// </summary>
    /// <param name="maxParams">The maximum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public bool CheckForTooManyParametersAndIssueWarningAndStopEvaluation(
        int maxParams, int paramCount)
    {
        return CheckForTooManyParameters(maxParams, paramCount, false, true);
    }    
    
    /// <summary>
    /// Check for too many certain formula parameters and act upon the flags and when found.
    /// </summary>
    private bool CheckForTooManyParameters(int maxParams, int paramCount, bool throwException, bool stopEvaluation = false)
    {
        if (paramCount > maxParams)
        {
            // The throwing path sets CanEvaluate to false and leaves, so no warning is added after
            // it.
            if (throwException)
                ThrowExceptionForCheckMethod(new TooManyParametersException(maxParams));
            
            // Both warning paths return true so callers can bail out; only the stopping one also
            // sets the default result and blocks evaluation.
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(new TooManyParametersException(maxParams));
                return true;
            }
            
            AddWarning(new TooManyParametersException(maxParams));
            return true;
        }
        return false;
    }
    
    // Parameter Checks - Too few
    
    /// <summary>
    /// Check for too few certain formula parameters and throw an exception when found.
    /// </summary>
    /// <param name="minParams">The minimum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public void CheckForTooFewParametersAndThrowException(int minParams, int paramCount)
    {
        CheckForTooFewParameters(minParams, paramCount, true);
    }
    
    /// <summary>
    /// Check for too few certain formula parameters and adds a warning when found.
    /// </summary>
    /// <param name="minParams">The minimum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public bool CheckForTooFewParametersAndIssueWarning(
        int minParams, int paramCount)
    {
        return CheckForTooFewParameters(minParams, paramCount, false, false);
    }

    /// <summary>
    /// Check for too few certain formula parameters and adds a warning when found.
    /// </summary>
    /// <param name="minParams">The minimum number of parameters.</param>
    /// <param name="paramCount">The number of parameters.</param>
    public bool CheckForTooFewParametersAndIssueWarningAndStopEvaluation(
        int minParams, int paramCount)
    {
        return CheckForTooFewParameters(minParams, paramCount, false, true);
    }    
    
    /// <summary>
    /// Check for too few certain formula parameters and act upon the flags and when found.
    /// </summary>
    private bool CheckForTooFewParameters(int minParams, int paramCount, bool throwException, bool stopEvaluation = false)
    {
        // Same flow as the too-many check: throw, or warn and stop, or just warn.
        if (paramCount < minParams)
        {
            if (throwException)
                ThrowExceptionForCheckMethod(new TooFewParametersException(minParams));
            
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(new TooFewParametersException(minParams));
                return true;
            }
            
            AddWarning(new TooFewParametersException(minParams));
            return true;
        }
        return false;
    }
    
    // Parameter Checks - Excel Errors

    /// <summary>
    /// Check for parameters holding an Excel error and throws an exception when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    public void CheckForExcelErrorAndThrowException(string name, string value)
    {
        CheckForExcelError(name, value, true);
    }

    /// <summary>
    /// Check for parameters holding an Excel error and adds a warning when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    public bool CheckForExcelErrorAndIssueWarning(string name, string value)
    {
        return CheckForExcelError(name, value, false, false);
    }

    /// <summary>
    /// Check for parameters holding an Excel error and adds a warning when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    public bool CheckForExcelErrorAndIssueWarningAndStopEvaluation(string name, string value)
    {
        return CheckForExcelError(name, value, false, true);
    }
    
     /// <summary>
    /// Check for parameters holding an Excel error and output the requested flag.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    /// <param name="throwException">A flag to indicate whether the exception should be thrown.</param>
    /// <param name="stopEvaluation">A flag to indicate whether the evaluation should continue.</param>
    private bool CheckForExcelError(string name, string value, bool throwException, bool stopEvaluation = false)
    {
        // The value must equal an error string exactly, unlike IsCellOk, so text that merely
        // contains an error passes.
        if (HasExcelErrorValue(value))
        {
            if (throwException)
                ThrowExceptionForCheckMethod(new InvalidParametersAnyErrorException(name, value));
            
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(new InvalidParametersAnyErrorException(name, value));
                return true;
            }
            
            AddWarning(new InvalidParametersAnyErrorException(name, value));
            return true;
        }
        return false;
    }

    // Parameter Checks - Missing

    /// <summary>
    /// Check for parameters being null or empty and throws an exception when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    /// <param name="checkForNullsOnly">A flag to indicate whether to check for nulls only or nulls and empty strings.</param>
    public void CheckForMissingParamAndThrowException(string name, object value, bool checkForNullsOnly = false)
    {
        CheckForMissingParam(name, value, checkForNullsOnly, true);
    }

    /// <summary>
    /// Check for parameters being null or empty and adds a warning when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    /// <param name="checkForNullsOnly">A flag to indicate whether to check for nulls only or nulls and empty strings.</param>
    public bool CheckForMissingParamAndIssueWarning(string name, object value, bool checkForNullsOnly = false)
    {
        return CheckForMissingParam(name, value, checkForNullsOnly, false, false);
    }

    /// <summary>
    /// Check for parameters being null or empty and adds a warning when found.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    /// <param name="checkForNullsOnly">A flag to indicate whether to check for nulls only or nulls and empty strings.</param>
    public bool CheckForMissingParamAndIssueWarningAndStopEvaluation(string name, object value, bool checkForNullsOnly = false)
    {
        return CheckForMissingParam(name, value, checkForNullsOnly, false, true);
    }

    /// <summary>
    /// Check for parameters being null or empty and output the requested flag.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    /// <param name="checkForNullsOnly">A flag to indicate whether to check for nulls only or nulls and empty strings.</param>
    /// <param name="throwException">A flag to indicate whether the exception should be thrown.</param>
    /// <param name="stopEvaluation">A flag to indicate whether the evaluation should continue.</param>
    private bool CheckForMissingParam(string name, object value, bool checkForNullsOnly, bool throwException, bool stopEvaluation = false)
    {
        // With checkForNullsOnly an empty string counts as present; otherwise any value whose text
        // is empty counts as missing.
        if (checkForNullsOnly ? value == null : string.IsNullOrEmpty(value?.ToString()))
        {
            if (throwException)
                ThrowExceptionForCheckMethod(new MissingParametersException(name));
            
            if (stopEvaluation)
            {
                AddWarningAndStopEvaluation(new MissingParametersException(name));
                return true;
            }

            AddWarning(new MissingParametersException(name));
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Helper method to throw an exception when an invalid parameter is checked.
    /// Sets the formula evaluation to not continue.
    /// </summary>
    /// <param name="exceptionToThrow">The exception to throw.</param>
    protected void ThrowExceptionForCheckMethod(Exception exceptionToThrow)
    {
        // Set before throwing so callers that catch the exception still see that evaluation must
        // not continue.
        CanEvaluate = false;
        throw exceptionToThrow;
    }
    
    /// <summary>
    /// Check that a string is not null or empty and throws an exception when necessary.
    /// </summary>
    /// <param name="name">The parameter name.</param>
    /// <param name="value">The parameter value.</param>
    public static void CheckValidStrings(string name, string value)
    {
        if (string.IsNullOrEmpty(value))
            throw new MissingParametersException(name);
    }
    
    /// <summary>
    /// Checks a string for any known Excel errors.
    /// </summary>
    /// <param name="value">The string.</param>
    /// <returns>True when a known error is found, otherwise false.</returns>
    public static bool HasExcelErrorValue(string value)
    {
        var errList = new List<string>() { 
            CELL_VALERR, CELL_DIV0ERR, CELL_NAERR, CELL_NAMEERR, CELL_NULLERR, CELL_NUMERR, CELL_REFERR
        };
        
        // Null is mapped to an empty string, which is not in the list, so null gives false.
        return errList.Contains(value ?? "");
    }
    
    /// <summary>
    /// Parses an object and returns a bool.
    /// </summary>
    /// <param name="obj">The cell value.</param>
    /// <param name="defaultValue">The default value to return when cannot parse as bool.</param>
    protected static bool ParseBool(object obj, 
        bool defaultValue = false)
    {
        if (obj is bool b) return b;
        // Any non-zero number counts as true, e.g. 2 or -1, and text like " True " or "0" is
        // parsed after trimming.
        if (obj is int i) return i != 0;
        var value = obj?.ToString().Trim();
        if (bool.TryParse(value, out var bV)) return bV;
        if (int.TryParse(value, out var iV)) return iV != 0;
        return defaultValue;
    }

    /// <summary>
    /// Parses an object and returns an int.
    /// </summary>
    /// <param name="obj">The parameter value object</param>
    /// <returns>A parsed integer value.</returns>
    /// <exception cref="MissingParametersException">An exception thrown when cannot parse.</exception>
    protected static int ParseInt(object obj)
    {
        // Doubles are rounded to the nearest even integer on ties, e.g. 2.5 gives 2 and 3.5 gives
        // 4, and values outside the int range throw an overflow error rather than the
        // missing-parameter one.
        if (obj is double dbl) return Convert.ToInt32(dbl);
        if (int.TryParse(obj?.ToString(), out var index)) return index;
        // Every unparsable value, including null, reports a missing "Index" parameter whatever the
        // caller was parsing.
        throw new MissingParametersException("Index");
    }

    /// <summary>
    /// Indicates whether the value is a number.
    /// </summary>
    /// <param name="value">The value object</param>
    /// <returns>True, when the value a number, otherwise false.</returns>
    public static bool IsNumber(object value)
    {
        return value is sbyte
            || value is byte
            || value is short
            || value is ushort
            || value is int
            || value is uint
            || value is long
            || value is ulong
            || value is float
            || value is double
            || value is decimal;
    }
}
