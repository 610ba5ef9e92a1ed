/*
 * Returns the display name of the active session on a server for TM1USER and
 * OOGETCLIENTNAMEONSERVER. ParseParameters allows at most one argument. TM1USER requires it, while
 * ooGetClientNameOnServer may omit it but throws in Evaluate when no server is found. Evaluate
 * replaces a given Server with the resolved server's name, and returns an empty string when there
 * is no server or session.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class TM1UserFormula : NotRequiredServerFormula
    {
        public override string FormulaNames => "TM1USER;OOGETCLIENTNAMEONSERVER";

        public TM1UserFormula()
        {
            DefaultValue = string.Empty;
        }

        public override void Evaluate()
        {
            var server = GetServerForFormula();

            // TM1Equals is used for the name test, so the comparison goes through the shared TM1
            // name rules rather than plain string equality.
            if (Tm1FormulaUtils.TM1Equals("ooGetClientNameOnServer", FunctionName))
            {
                if (server == null)
                {
                    throw new MissingServerException(Server);
                }
            }
            else if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Server), Server))
            {
                return;
            }

            // Only a given server name is replaced; an omitted one stays as parsed.
            if (!string.IsNullOrWhiteSpace(Server) && server != null)
            {
                Server = server.ServerName;
            }

            var value = server?.ActiveSession()?.DisplayName ?? "";

            SetValue(value);
        }

        public override void ParseParameters(List<object> parameters)
        {
            CheckForTooManyParametersAndThrowException(1, parameters.Count);

            if (!Tm1FormulaUtils.TM1Equals("ooGetClientNameOnServer", FunctionName))
            {
                if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(1, parameters.Count))
                {
                    return;
                }
            }

            // An Excel error in the server argument throws before the base parse copies it into
            // Server.
            CheckForExcelErrorAndThrowException(nameof(Server), parameters.Count > 0 ? parameters[0]?.ToString() : null);

            base.ParseParameters(parameters);
        }

    }

}
