/*
 * Handles DBS, DBSW and DBSS input formulas, which write a value into a cube cell. The constructor
 * marks each instance as an input formula. Evaluate only sets a placeholder, and Process performs
 * the write: it skips formulas already in error, resolves the read-write provider for Server and
 * builds the tuple. It then formats UpdateValue for a string or numeric cell, sends it with
 * UpdateCubeValue and shows the written text as the formula value. Any failure becomes the
 * formula's error. ToInputTupleLog turns the result into a log record with sheet location, status,
 * written value and the formula's arguments.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DBSFormula : BaseDBXFormula
    {
        public override string FormulaNames => "DBS;DBSW;DBSS";

        public DBSFormula()
        {
            IsInputFormula = true;
        }

        public override void Evaluate()
        {
            if (EvaluatorService.WriteBackMode)
            {
                // In write-back mode the cell shows "#VALUE!" with Processed false until Process
                // writes the value; outside write-back mode it shows blank text.
                SetValue("#VALUE!");
                Processed = false;


            }
            else
            {
                SetValue(string.Empty);
            }
        }

        public void Process()
        {
            // A formula already in error, for example from parameter parsing, is never written to
            // the cube.
            if (IsError)
            {
                return;
            }

            try
            {
                var TM1Provider =
                    PluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetTM1Provider(Server);

                if (TM1Provider == null)
                {
                    throw new MissingServerException(Server);
                }

                var cubeDimensionList = TM1Provider.GetCubeDimensionList(Cube);

                // GetTuple gets true here regardless of the connection's PA calc mode setting that
                // DBRFormula reads.
                Tm1Tuple theTuple = GetTuple(true, cubeDimensionList, TM1Provider);

                // A null tuple writes nothing and leaves the displayed value as set by Evaluate.
                if (theTuple != null)
                {
                    string value;

                    if (theTuple.TupleIsString)
                    {
                        // String cells receive the text of UpdateValue, or empty text when it is
                        // null.
                        value = UpdateValue == null ? "" : UpdateValue.ToString();
                    }
                    else
                    {
                        bool isProportional = TM1Provider.StoredConnection.GetMetadataProperty(TM1StoredConnection.ProportionalWriteback, false);
                        // Numeric cells receive "0" for a null UpdateValue. When
                        // ProportionalWriteback is on and the tuple has consolidations, the value
                        // gets a "P" prefix: UpdateValue 100 is sent as "P100", otherwise as
                        // "100".
                        value = UpdateValue == null ? "0" : (isProportional && theTuple.TupleHasConsolidations ? "P" : "") + UpdateValue;
                    }

                    
                    // NullLogger discards any logging from the update call.
                    TM1Provider.UpdateCubeValue(Cube, theTuple, value, NullLogger.Instance);

                    SetValue(value);
                }
            }
            catch (System.Exception e)
            {
                SetError(e);
            }

        }

        /// <summary>
        /// Row and Column add one to the Location numbers, so RowNumber 0 is logged as row 1.
        /// Arguments become TupleParts keyed "Arg 1", "Arg 2" and so on, and null Args gives an
        /// empty dictionary. Status comes from IsSuccess, and ErrorMessage is null when no
        /// exception was recorded.
        /// </summary>
        public IInputTupleLog ToInputTupleLog() =>
            new InputTupleLog
            {
                File = "",
                Sheet = Location.SheetName,
                Row = Location.RowNumber + 1,
                Column = Location.ColNumber + 1,
                TrackingId = "",
                Status = IsSuccess ? "Success" : "Error",
                ErrorMessage = Exception?.Message,
                Value = UpdateValue?.ToString(),
                InfoParts = new Dictionary<string, string>
                {
                    {"Server", Server},
                    {"Cube", Cube},
                    {"Formula", FormulaLog}
                },
                TupleParts = Args?.Select((x, i) => new
                {
                    Item = x,
                    Index = i
                })
                    .ToDictionary(x => $"Arg {x.Index + 1}", x => x.Item) ?? new Dictionary<string, string>()
            };
    }
}
