/*
 * Implements RW_TITLE, which evaluates to a title value, optionally prefixed by a name and a dot.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class RWDTITLEFormula : FormulaRequest
{
    public override string FormulaNames => "RW_TITLE";

    public string Name { get; set; }
    public string Value { get; set; }

    public RWDTITLEFormula() { }

    /// <summary>
    /// One parameter sets only Value; two or more set Name and Value from the first two and ignore
    /// the rest. An empty Value fails here, before evaluation.
    /// </summary>
    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 1) throw new TooFewParametersException(1);
        if (parameters.Count == 1) Value = parameters[0]?.ToString();
        if (parameters.Count > 1)
        {
            Name = parameters[0]?.ToString();
            Value = parameters[1]?.ToString();
        }

        if (string.IsNullOrEmpty(Value)) throw new Exception("Missing value");
    }

    /// <summary>
    /// E.g. ("Sales", "Total") yields "Sales.Total", while ("Total") alone yields "Total".
    /// </summary>
    public override void Evaluate()
    {
        if (!string.IsNullOrEmpty(Name)) SetValue($"{Name}.{Value}");
        else SetValue(Value ?? "");
    }
}
