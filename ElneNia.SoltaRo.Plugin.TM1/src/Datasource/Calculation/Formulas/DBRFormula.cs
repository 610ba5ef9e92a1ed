/*
 * Reads one cube cell value for DBR and DBRW formulas. Evaluate first holds back formulas inside
 * an active form until the TM1 calculation service reports active forms processed. Until then it
 * shows blank text and leaves the formula out of the formula count. In write-back mode it resolves
 * the read-write provider for Server, builds the tuple with GetTuple and sets the fetched cube
 * value directly. Any exception becomes the formula's error. Outside write-back mode it flags the
 * formula for batch processing, shows "#VALUE!" and leaves Processed false.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using System;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Models;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    public class DBRFormula : BaseDBXFormula
    {
        public override string FormulaNames => "DBR;DBRW";

        public Tm1Tuple Tuple { get; set; }

        public override void Evaluate()
        {
            // First throws if no TM1CalculationService is registered among the calculation
            // services.
            var calcService = DatasourceCalculationServices.OfType<TM1CalculationService>().First();
            if (IsInActiveForm && calcService.ActiveFormsProcessed == false)
            {
                IncludeInFormulaCount = false;
                SetValue(string.Empty);
                return;
            }
            else
            {
                // Reset explicitly so a formula skipped on an earlier pass is counted again once
                // active forms are processed.
                IncludeInFormulaCount = true;
            }

            if (EvaluatorService.WriteBackMode)
            {
                try
                {
                    var TM1Provider =
                        PluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetTM1Provider(Server);

                    if (TM1Provider == null)
                    {
                        // Thrown rather than returned so the catch below records the missing
                        // server as this formula's error.
                        throw new MissingServerException(Server);
                    }

                    var cubeDimensionList = TM1Provider.GetCubeDimensionList(Cube);
                    // The PA calc mode flag, read with true as its second argument, is passed to
                    // GetTuple and decides how the tuple is built for this connection.
                    bool isPACalc = TM1Provider.StoredConnection.GetMetadataProperty(TM1StoredConnection.PACalcMode, true);
                    Tm1Tuple theTuple = GetTuple(isPACalc, cubeDimensionList, TM1Provider);
                    var value = TM1Provider.GetCubeValue(Cube, theTuple);
                    SetValue(value);

                }
                catch (Exception e)
                {
                    SetError(e);
                }
            }
            else
            {
                ReadyForBatchProcessing = true;
                // "#VALUE!" is a visible placeholder while the formula waits for batch processing
                // with Processed left false.
                SetValue("#VALUE!");
                Processed = false;
            }
        }
    }
}
