/*
 * Implements the write formula behind both RWSQLUPDATE and RWSQLUPSERT. It parses a connection, a
 * table, a key column and a key value, followed by column/value pairs. Normal evaluation skips it.
 * When Process is called, it writes one keyed row through the SQL provider for the named
 * connection, and the called name chooses between update and upsert. Afterwards, GetTupleLog turns
 * the key, the pairs and the outcome into a log record located at the formula's cell.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.SoltaRo.BusinessLayer.Utils;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.Formulas
{
    public class RWSQLUPDATEFormula: FormulaRequest
    {
        /// <summary>
        /// Both names are accepted, separated by a semicolon. Process compares FunctionName against
        /// the second name to choose upsert.
        /// </summary>
        public override string FormulaNames => "RWSQLUPDATE;RWSQLUPSERT";

        public string ConnectionName { get; set; }
        public string Table { get; set; }
        public string IDColumnName { get; set; }
        public object IDColumnValue { get; set; }

        //the update columns are always evenly spaced starting at index 4, hence List

        public List<string> UpdateColumns { get; set; }
        /// <summary>
        /// UpdateValues[i] is the value for UpdateColumns[i]. ParseParameters adds to both lists
        /// together, so they stay the same length.
        /// </summary>
        public List<object> UpdateValues { get; set; }

        public RWSQLUPDATEFormula()
        {
            IsInputFormula = true;
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Six is the minimum: four fixed arguments plus one column/value pair.
            if (parameters.Count < 6)
            {
                throw new TooFewParametersException(6);
            }

            ConnectionName = parameters[0]?.ToString();
            Table = parameters[1]?.ToString();
            IDColumnName = parameters[2]?.ToString();
            IDColumnValue = parameters[3];

            FormulaRequest.CheckValidStrings(nameof(ConnectionName), ConnectionName);
            FormulaRequest.CheckValidStrings(nameof(Table), Table);
            FormulaRequest.CheckValidStrings(nameof(IDColumnName), IDColumnName);
            FormulaRequest.CheckValidStrings(nameof(IDColumnValue), IDColumnValue.ToString());

            UpdateColumns = new List<string>();
            UpdateValues = new List<object> ();

            // Pairs start at index 4. For example, with 7 parameters the loop takes the pair
            // (4,5), and at x=6 there is no partner, so the trailing argument is dropped.
            for (int x = 4; x < parameters.Count; x += 2) {

                if (x + 1 >= parameters.Count) {
                    break; //evenly spaced
                }

                string column = parameters[x]?.ToString();
                object value = parameters[x + 1];

                // Only the column name is checked. The value may be null and is passed through
                // unchanged.
                FormulaRequest.CheckValidStrings("ColumnName", column);

                UpdateColumns.Add(column);
                UpdateValues.Add(value);
            }
        }


        public override void Evaluate()
        {
            //intentionally does not evaluate... SQLUPDATE is not part of pre-eval.
        }

        public void Process(CancellationToken cancellationToken)
        {
            // Cancellation is checked before the error state, so even formulas already in error
            // stop the run once cancellation is requested.
            CancellationTokenUtils.CheckCancel(cancellationToken);
            if (IsError)
            {
                return;
            }

            try
            {
                // This is an exact, case-sensitive match. Any other called name performs a plain
                // update.
                bool upsert = FunctionName == "RWSQLUPSERT";

                // The provider is looked up on every call by connection name, so each formula can
                // target a different connection.
                PluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>()
                    .GetSQLProvider(ConnectionName)
                    .ExecuteUpdateCommand(Table, IDColumnName, IDColumnValue, UpdateColumns, UpdateValues, upsert);

                //if we don't return anything, it will return error def (zero), which could overwrite something in another worksheet.
                SetValue("");
            }
            catch (Exception ex) 
            {
                // The exception is kept on the formula, where GetTupleLog reports Status "Error"
                // and its message.
                SetError(ex);
            }
        }

        public IInputTupleLog GetTupleLog()
        {
            // The key column is entered first. A pair whose column repeats the key column or an
            // earlier column overwrites that entry, so the last value wins.
            Dictionary<string, string> tupleParts = new Dictionary<string, string>() { { IDColumnName, IDColumnValue.ToString() } };

            for (int i = 0; i < UpdateColumns.Count; i++)
            {
                tupleParts[UpdateColumns[i]] = UpdateValues[i]?.ToString();
            }

            // Location is zero-based, so a formula at row 0, column 2 is logged as row 1, column
            // 3.
            return new InputTupleLog()
            {
                Sheet = Location.SheetName,
                Row = Location.RowNumber + 1,
                Column = Location.ColNumber + 1,
                TrackingId = string.Empty,
                Status = IsSuccess ? "Success" : "Error",
                ErrorMessage = Exception?.Message,
                Value = null,
                InfoParts = new Dictionary<string, string>() { { "Connection", ConnectionName }, { "Table", Table } },
                TupleParts = tupleParts
            };
        }
    }
}
