/*
 * Parses the arguments of DBR/DBS-style cube formulas into a server, a cube, an optional view
 * reference, an optional value to write and a list of element names, then resolves those elements
 * into a Tm1Tuple for a given dimension list. ParseParameters must run first, because GetTuple,
 * GetElementForDimension's callers and CacheKey all read the Server, Cube and Args it sets. For
 * function names starting with DBS, the first parameter is the value to write and is removed
 * before the address is parsed. A blank or invalid element is reported either as an error or as a
 * warning that stops evaluation, depending on the server's PA calc mode metadata flag. GetTuple
 * also refuses writes that the function kind cannot make, such as numeric values through DBSS.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using System.Collections.Generic;
using System.Linq;
using System;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// DBR/DBS functions
    /// </summary>
    public abstract class BaseDBXFormula : TM1FormulaRequest, IHaveServer
    {
        protected BaseDBXFormula()
        {
            DefaultValue = string.Empty;
        }

        public string Server { get; set; }
        public string Cube { get; set; }
        public string ViewID { get; set; }
        public List<string> Args { get; set; }
        public object UpdateValue { get; set; }
        /// <summary>
        /// True only when the parsed server:cube text carried an ID part; ViewID then holds the
        /// whole unparsed text, not just the ID.
        /// </summary>
        public bool IsInActiveForm => !string.IsNullOrEmpty(ViewID);

        public bool ReadyForBatchProcessing { get; set; }

        /// <summary>
        /// Combines server, cube and elements, so formulas addressing the same cell share a key
        /// whatever their UpdateValue. When Args is null the last part is empty, giving for example
        /// "s1|Sales|".
        /// </summary>
        public string CacheKey => $"{Server}|{Cube}|{Args?.ToDelimitedList(", ")}";


        public override void ParseParameters(List<object> parameters)
        {
            // Also matches DBSW and DBSS, since the test is a prefix test, and it is
            // case-sensitive.
            if (FunctionName != null && FunctionName.StartsWith("DBS"))
            {
                UpdateValue = parameters[0];

                // An Excel error in the write value does not fail the parse; it is only cleared to
                // null.
                if (HasExcelErrorValue(UpdateValue?.ToString()))
                {
                    UpdateValue = null;
                }

                // Builds a new list, so the caller's list still holds the write value at index 0.
                parameters = parameters.Skip(1).ToList();
            }

            // The minimum is checked first so that parameters[1] can be read safely. Elements come
            // either as one List<object> in the second slot (two parameters suffice) or as
            // separate arguments after server:cube (at least three).
            CheckForTooFewParametersAndThrowException(2, parameters.Count);

            if (!(parameters[1] is List<object>))
            {
                CheckForTooFewParametersAndThrowException(3, parameters.Count);
            }

            CheckForMissingParamAndThrowException("Server:Cube", parameters[0]);

            string sTemp = parameters[0].ToString();

            //Check for reference errors
            CheckForExcelErrorAndThrowException("Server:Cube", sTemp);

            var item = Tm1FormulaUtils.ParseServerItem(sTemp);

            Server = item.Server;
            Cube = item.Item;

            // Read only after Server is known, because the flag is looked up per server; it
            // chooses between throwing and warning for blank elements below.
            var paCalcMode = PluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetMetadataProperty(Server, TM1StoredConnection.PACalcMode, true);

            if (!string.IsNullOrEmpty(item.ID))
            {
                ViewID = sTemp;
            }

            CheckForMissingParamAndThrowException("Cube", Cube);
            CheckForMissingParamAndThrowException("Server", Server);

            // Null elements become empty strings, so the blank check below catches them. Args is
            // assigned before the loop and stays complete even if the loop returns early.
            Args = GetElementListAsString(parameters); //From element on...
            for (var n = 0; n < Args.Count; n++)
            {
                if (paCalcMode)
                {
                    CheckForMissingParamAndThrowException($"Element #{n + 1}", Args[n]);
                }
                else
                {
                    // Outside PA calc mode the first blank element adds a warning, stops
                    // evaluation and ends the parse.
                    if (CheckForMissingParamAndIssueWarningAndStopEvaluation($"Element #{n + 1}", Args[n]))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Get the elements as strings
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private List<string> GetElementListAsString(List<object> parameters) => GetElementList(parameters).Select(x => x?.ToString() ?? "").ToList();

        /// <summary>
        /// Gets the element list
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private List<object> GetElementList(List<object> parameters)
        {
            if (parameters[1] is List<object> list)
            {
                return list;
            }

            return parameters.Skip(1).ToList(); //From element on...
        }

        /// <summary>
        /// get the corresponding element for the given dimension
        /// </summary>
        /// <param name="dimensionList"></param>
        /// <param name="dimension"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string GetElementForDimension(List<string> dimensionList, string dimension)
        {
            // Rebuilds the element list from ParameterValues rather than from Args. The dimension
            // is matched without regard to case: for the list ["Year","Region"] and "region", i is
            // 1, so the second element is returned.
            var elementList = GetElementListAsString(this.ParameterValues);
            int i = dimensionList.Select(x => x.ToLower()).ToList().IndexOf(dimension.ToLower());

            if (elementList.Count <= i)
            {
                throw new Exception($"DBR/DBRW does not contain enough elements to find dimension '{dimension}'");
            }

            var element = elementList[i];

            if (string.IsNullOrEmpty(element))
            {
                throw new Exception($"DBR/DBRW does not contain valid element for dimension '{dimension}'");
            }

            // The Excel #VALUE! text is rejected the same way as an empty element.
            if (element == "#VALUE!")
            {
                throw new Exception($"DBR/DBRW does not contain valid element for dimension '{dimension}'");
            }

            return element;
        }

        /// <summary>
        /// Gets the tuple
        /// </summary>
        /// <param name="paCalcMode"></param>
        /// <param name="dimensions"></param>
        /// <param name="server"></param>
        /// <returns></returns>
        /// <exception cref="TooFewParametersException"></exception>
        /// <exception cref="TooManyParametersException"></exception>
        public Tm1Tuple GetTuple(bool paCalcMode, List<string> dimensions, ITM1ProviderRw server)
        {
            // The element count must equal the dimension count exactly; either mismatch throws,
            // with the expected count.
            if (Args.Count < dimensions.Count)
            {
                throw new TooFewParametersException(dimensions.Count);
            }

            if (Args.Count > dimensions.Count)
            {
                throw new TooManyParametersException(dimensions.Count);
            }

            // Upper-cased once so that the function-kind checks below ignore case.
            string functionName = FunctionName.ToUpperInvariant();

            //Create a tuple with  CubeID and Dimension on CubeID element storage
            var tuple = new Tm1Tuple(Cube, paCalcMode);

            for (int n = 0; n < dimensions.Count; n++)
            {
                var element = Args[n];

                try
                {
                    // Any failure while adding an element is turned into an
                    // InvalidElementException naming dimension n and its element. It is reported
                    // through SetDBRErrorOrWarning, and the method returns null, so callers must
                    // handle a null tuple.
                    tuple.AddItem(server, dimensions, element);
                }
                catch (InvalidElementException ex)
                {
                    SetDBRErrorOrWarning(paCalcMode, ex);
                    return null;
                }
                catch (Exception ex)
                {
                    SetDBRErrorOrWarning(paCalcMode, new InvalidElementException(dimensions[n], element, ex));
                    return null;
                }
            }

            var proportionalWriteback = server.StoredConnection.GetMetadataProperty(TM1StoredConnection.ProportionalWriteback, false);

            // DBS and DBSW may not write to a numeric cell that involves consolidations unless the
            // connection enables proportional writeback. DBSS is not part of this check.
            if ((functionName == "DBS" || functionName == "DBSW") && !proportionalWriteback
                && !tuple.TupleIsString // Allow writing to consolidate string elements since they have no children
                && tuple.TupleHasConsolidations)
            {
                throw new Exception("Consolidated input not supported.");
            }

            // DBSS writes only string cells and DBS only numeric cells; DBSW passes both checks.
            if (functionName == "DBSS" && !tuple.TupleIsString)
            {
                throw new Exception("DBSS does not support updating numeric cube values.");
            }

            if (functionName == "DBS" && tuple.TupleIsString)
            {
                throw new Exception("DBS does not support updating string cube values.");
            }

            // Thrown only while IsSuccess still holds and the tuple did not become ready.
            if (!tuple.IsReady && IsSuccess)
            {
                throw new InvalidElementException(
                        "One or more referenced elements are invalid and a value could not be retrieved. " +
                        "Please review additional error messages for more detailed information.");
            }

            return tuple;
        }


        /// <summary>
        /// Sets the error for PA Writeback, or a warning and stop evaluation for TM1
        /// </summary>
        /// <param name="paCalcMode"></param>
        /// <param name="ex"></param>
        public void SetDBRErrorOrWarning(bool paCalcMode, InvalidElementException ex)
        {
            // The same choice ParseParameters makes: PA calc mode records an error, otherwise a
            // warning is added and evaluation stops.
            if (paCalcMode)
            {
                SetError(ex);
            }
            else
            {
                AddWarningAndStopEvaluation(ex);
            }
        }

    }
}
