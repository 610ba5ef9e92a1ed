/*
 * Returns the name of the dimension at a 1-based position in a cube's dimension list.
 * ParseParameters splits the first argument into server and cube, and requires a numeric index,
 * turning a numeric string into a number. Evaluate fetches the cube's dimension list and picks the
 * entry. It warns instead of failing when the position is past the end or the cube is invalid.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Factories;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.Models;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas;
internal class TABDIMFormula : BaseTypes.TM1FormulaRequest, IHaveServer
{
    public override string FormulaNames => "TABDIM";
    /// <summary>
    /// Holds the same item text as Cube.
    /// </summary>
    public string ID { get; set; }

    public string Cube { get; set; }
    public string Server { get; set; }
    public int Index { get; set; }

    public override void Evaluate()
    {
        var TM1 = GetServerForFormula();

        try
        {
            var dimensionList = TM1.GetCubeDimensionList(Cube);
            // For a cube with dimensions [A, B, C], Index 2 returns "B" through dimensionList[1],
            // while Index 4 warns.
            if (Index > dimensionList.Count)
            {
                AddWarningAndStopEvaluation(new InvalidParametersException("Index", Index.ToString()));
                return;
            }

            SetValue(dimensionList[Index - 1]);
        }
        catch (InvalidCubeException ex)
        {
            AddWarningAndStopEvaluation(ex);
        }
    }

    public override void ParseParameters(List<object> parameters)
    {
        // The too-few check runs before the too-many check, so a short argument list only warns
        // while a long one throws.
        if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
            return;

        CheckForTooManyParametersAndThrowException(2, parameters.Count);

        CheckForExcelErrorAndThrowException("Server:Cube", parameters[0]?.ToString());
        CheckForExcelErrorAndThrowException(nameof(Index), parameters[1]?.ToString());

        var serverItem = Tm1FormulaUtils.ParseServerItem(parameters[0]?.ToString());
        Server = serverItem.Server;
        Cube = serverItem.Item;
        ID = serverItem.Item;

        if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Cube), Cube))
            return;
        else if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Server), Server))
            return;

        if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Index), parameters[1], true))
            return;

        CheckForMissingParamAndThrowException(nameof(Index), parameters[1]);

        // A numeric string such as "2" is converted here without a warning; blank or non-numeric
        // text throws.
        if (parameters[1] is not double)
        {
            var strValue = parameters[1]?.ToString();
            if (string.IsNullOrWhiteSpace(strValue) || !double.TryParse(strValue, out _))
                throw new InvalidParametersException(nameof(Index), strValue);
            else
                parameters[1] = double.Parse(strValue);
        }

        // Index is set only if this check reports no problem; otherwise it keeps its default of 0.
        if (!CheckForInvalidIndexParamAndIssueWarningAndStopEvaluation(nameof(Index), parameters[1]))
            Index = Convert.ToInt32(parameters[1]);
    }
}
