/*
 * Reads an option name and value, keeps boolean and integer readings of the value when it parses
 * as either, and displays the pair as "Name=Value".
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;

public class AIOPTIONFormula : FormulaRequest
{
    public override string FormulaNames => "AIOPTION";
    public string Name { get; set; } = null!;
    public string Value { get; set; } = null!;
    public bool BoolValue { get; set; }
    public int IntValue { get; set; }

    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count > 2)
            throw new TooManyParametersException(2);

        Name = parameters[0]?.ToString()!;
        Value = parameters[1]?.ToString()!;

        // A value of "true" sets `BoolValue` and leaves `IntValue` untouched, and "5" sets
        // `IntValue` to 5 and leaves `BoolValue` untouched; a failed parse changes neither
        // property.
        if (Boolean.TryParse(Value, out var boolValue))
        {
            BoolValue = boolValue;
        }

        if (Int32.TryParse(Value, out var intValue))
        {
            IntValue = intValue;
        }
    }

    public override void Evaluate()
    {
        // The display uses the raw string, not the parsed bool or int.
        SetValue($"{Name}={Value}");
    }
}
