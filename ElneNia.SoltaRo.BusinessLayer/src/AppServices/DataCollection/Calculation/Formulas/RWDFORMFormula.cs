/*
 * Implements RW_FORM, which takes a form name and optional column names and evaluates to the name
 * itself.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class RWDFORMFormula : FormulaRequest
{
    public override string FormulaNames => "RW_FORM";

    public string Name { get; set; }
    public List<string> Columns { get; set; }

    public RWDFORMFormula() { }

    /// <summary>
    /// The first parameter is the name; every later one becomes a column, with null entries kept as
    /// null. No parameters at all throws TooFewParametersException.
    /// </summary>
    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 1) throw new TooFewParametersException(1);
        Name = parameters[0]?.ToString();
        Columns = parameters?.Skip(1)?.Select(x => x?.ToString())?.ToList();
    }

    /// <summary>
    /// A null or empty name gives an error result instead of a value.
    /// </summary>
    public override void Evaluate()
    {
        if (string.IsNullOrEmpty(Name))
        {
            SetError(new Exception("Missing name"));
            return;
        }

        SetValue(Name);
    }
}
