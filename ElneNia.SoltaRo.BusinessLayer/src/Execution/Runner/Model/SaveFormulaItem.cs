/*
 * A flat snapshot of one formula request's outcome, kept for saving. It copies the result, the
 * status flags, the cell location and the diagnostics. The main exception and each warning
 * exception are turned into text through MakeErrorDetails, so the record holds no exception
 * objects. The parameterless constructor leaves every member at its default value.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model
{
    public class SaveFormulaItem
    {
        public SaveFormulaItem()
        {
        }

        public SaveFormulaItem(IFormulaRequest formulaRequest)
        {
            FunctionName = formulaRequest.FunctionName;
            Result = formulaRequest.Result;
            IsSuccess = formulaRequest.IsSuccess;
            IsError = formulaRequest.IsError;
            HasWarnings = formulaRequest.HasWarnings;
            // formulaRequest.Location must not be null, because the address, row and column are
            // read from it.
            Address = formulaRequest.Location.Address;
            RowNumber = formulaRequest.Location.RowNumber;
            ColNumber = formulaRequest.Location.ColNumber;
            ErrorMessage = formulaRequest.ErrorMessage;
            // A null exception or a null warning list stays null and is not turned into an empty
            // value.
            Exception = formulaRequest.Exception?.MakeErrorDetails();
            // The string lists are assigned as they are, without conversion.
            WarningMessages = formulaRequest.WarningMessages;
            WarningExceptions = formulaRequest.WarningExceptions?.Select(x => x.MakeErrorDetails()).ToList();
            MissingServerName = formulaRequest.MissingServerName;
            IsMissingServer = formulaRequest.IsMissingServer;
            RootCauseError = formulaRequest.RootCauseError;
            InvalidReferences = formulaRequest.InvalidReferences;
            Processed = formulaRequest.Processed;
            IsInputFormula = formulaRequest.IsInputFormula;
            ParameterFormulas = formulaRequest.ParameterFormulas;
            Hit = formulaRequest.Hit;
            FormulaLog = formulaRequest.FormulaLog;
            Key = formulaRequest.Key;
        }

        public string FunctionName { get; set; }

        public object Result { get; set; }

        public bool IsSuccess { get; set; }

        public bool IsError { get; set; }

        public bool HasWarnings { get; set; }

        public string Address { get; set; }

        public int RowNumber { get; set; }

        public int ColNumber { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Holds the error details text rather than an exception object.
        /// </summary>
        public string Exception { get; set; }

        public List<string> WarningMessages { get; set; }

        public List<string> WarningExceptions { get; set; }

        public string MissingServerName { get; set; }

        public bool IsMissingServer { get; set; }

        public bool RootCauseError { get; set; }

        public List<string> InvalidReferences { get; set; }

        public bool Processed { get; set; }

        public bool IsInputFormula { get; set; }

        public List<string> ParameterFormulas { get; set; }

        public bool Hit { get; set; }

        public string FormulaLog { get; set; }

        public string Key { get; set; }
    }
}
