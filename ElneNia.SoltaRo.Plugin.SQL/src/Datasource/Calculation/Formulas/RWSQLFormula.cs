/*
 * Runs one SQL query through a named connection and writes the result rows into a table or range
 * on the formula's own worksheet. ParseParameters turns the three arguments into the target,
 * connection name and query properties. Process reads those properties, so parsing has to run
 * before it. Evaluate does nothing, so the query runs only in Process. On success the formula's
 * value is the query text, and any failure becomes the formula's error instead of being thrown.
 */
using Aspose.Cells;
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Cells.Tables;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.Formulas
{
    class RWSQLFormula : FormulaRequest, IOneTimeProcessFormula
    {
        public override string FormulaNames
        {
            get { return "RWSQL"; }
        }

        public Range TargetRange { get; set; }
        public ListObject TargetListObject { get; set; }
        public string ConnectionName { get; set; }
        public string Query { get; set; }

        /// <summary>
        /// Exactly three arguments are accepted: the target, the connection name and the query
        /// text. A count other than three throws before any argument is resolved.
        /// </summary>
        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count > 3)
            {
                throw new TooManyParametersException(2);
            }
            if (parameters.Count < 3)
            {
                throw new TooFewParametersException(3);
            }

            // The first argument is resolved on the formula's worksheet as either a table (list
            // object) or a plain range. When both could apply, the table wins.
            AsposeUtils.GetRangeOrListObject(Location.Worksheet, parameters[0]?.ToString(), ParameterObjects[0], out Range range, out ListObject listObject);
            if (listObject != null)
            {
                TargetListObject = listObject;
            }
            else
            {
                // Clearing the table keeps a stale table from an earlier parse from taking
                // priority in Process. The table branch leaves TargetRange as it was, which has no
                // effect because Process tests the table first.
                TargetListObject = null;
                TargetRange = range;
            }
            ConnectionName = parameters[1]?.ToString();
            Query = parameters[2]?.ToString();
        }

        public override void Evaluate()
        {

        }

        public void Process()
        {
            // If the formula is already in error, no query runs and nothing is written.
            if (IsError)
            {
                return;
            }

            /* Find query */
            try
            {
                string query = Query;
                if (string.IsNullOrEmpty(query))
                {
                    throw new Exception($"Failed to find query for RWSQL formula");
                }

                if (TargetListObject == null && TargetRange == null)
                {
                    throw new Exception($"Target Range or List object in RWSQL is missing or invalid");
                }

                // The connection is looked up by name, and the whole result is buffered into a
                // DataTable before any import.
                var data = PluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>()
                    .GetSQLProvider(ConnectionName).ExecuteSQLQuery(query);
                if (TargetListObject != null)
                {
                    AsposeUtils.ImportDataTableIntoListObject(TargetListObject, data);
                }
                else if (TargetRange != null)
                {
                    AsposeUtils.ImportDataTableIntoRange(Location.Worksheet, TargetRange, data,true);
                }

                // The cell shows the query text itself, not a row count.
                SetValue(query);
            }
            catch (Exception e)
            {
                // Every exception from the checks above, the lookup, the query or the import is
                // stored as the formula error.
                SetError(e);
            }
        }
    }
}
