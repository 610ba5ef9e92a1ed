/*
 * Contract for one custom formula call in a workbook cell. Initialize supplies the host, the
 * evaluator service and the calculation services. Load then gives it the cache key, function name,
 * raw parameters, parameter formulas, parameter values and the cell it sits in. Evaluate produces
 * a Result, or an error, warnings, a missing server name or invalid references, and WriteReport
 * can append these to a StringBuilder.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using System;
using System.Collections.Generic;
using System.Text;
using Aspose.Cells;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface IFormulaRequest
    {
        string FormulaNames { get; }

        void Initialize(IPluginServiceProviderHostRw pluginServiceProviderHost, IEvaluatorService evaluatorService, List<IDatasourceCalculationService> datasourceCalculationServices);
 
        /// <summary>
        /// Parameters arrive in three forms: the raw objects, the formula text of each and the
        /// computed values.
        /// </summary>
        void Load(string formulaKey, string functionName, List<object> parameters, List<string> parameterFormulas, List<object> parameterValues, Cell cell);

        string FunctionName { get; }

        object DefaultValue { get; }

        object Result { get; }

        bool IsSuccess { get; }

        bool IsError { get; }

        bool HasWarnings { get; }

        bool CanEvaluate { get; }

        ICellLocation Location { get; }
 
        string ErrorMessage { get; }

        Exception Exception { get; }

        List<string> WarningMessages { get; }
        List<Exception> WarningExceptions { get; }

        string MissingServerName { get; }

        bool IsMissingServer { get; }

        bool RootCauseError { get; }

        List<string> InvalidReferences { get; }

        /// <summary>
        /// SetValue and SetError let a caller set the outcome directly instead of through Evaluate.
        /// </summary>
        void SetValue(object value);

        void SetError(Exception ex);

        void ClearWarnings();

        void WriteReport(StringBuilder sb);

        void Evaluate();

        void UpdateLocation(Cell dataCell);

        bool Processed { get; set; }

        bool IncludeInFormulaCount { get; set; }

        bool IsInputFormula { get; }

        List<object> ParameterObjects { get; }

        List<object> ParameterValues { get; }

        List<string> ParameterFormulas { get; set; }


        /// <summary>
        /// Takes a raw parameter list of the same type as the first list Load receives.
        /// </summary>
        void ParseParameters(List<object> parameters);

        bool Hit { get; set; }

        string FormulaLog { get; set; }

        string Key { get; set; }

        bool IsSharedFormula { get; set; }
    }
}
