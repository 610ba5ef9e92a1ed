/*
 * Returns the display name of the active session on a server, or an empty string when no server or
 * session is available.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;

internal class OOGETCLIENTNAMEONSERVERFormula : NotRequiredServerFormula
{
    public override string FormulaNames => "OOGETCLIENTNAMEONSERVER";

    public OOGETCLIENTNAMEONSERVERFormula()
        : base()
    {
        DefaultValue = string.Empty;
    }

    public override void Evaluate()
    {
        if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Server", Server, false)) return;

        // Retrieves connection name
        var connectionName = GetServerForFormula()?.ActiveSession()?.DisplayName ?? string.Empty;
        SetValue(connectionName);
    }

    public override void ParseParameters(List<object> parameters)
    {
        CheckForTooManyParametersAndThrowException(1, parameters.Count);

        // The too-few check is skipped when the formula was called as ooGetClientNameOnServer, so
        // that spelling may run with no argument while other spellings need one.
        if (!Tm1FormulaUtils.TM1Equals("ooGetClientNameOnServer", FunctionName) &&
            CheckForTooFewParametersAndIssueWarningAndStopEvaluation(1, parameters.Count))
            return;

        CheckForExcelErrorAndThrowException(nameof(Server), parameters.Count > 0 ? parameters[0]?.ToString() : null);

        base.ParseParameters(parameters);
    }
}
