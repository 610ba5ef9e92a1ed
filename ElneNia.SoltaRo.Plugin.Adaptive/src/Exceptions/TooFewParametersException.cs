// The formulas throw Exceptions.TooFewParametersException from inside the plugin's namespace; it
// is the shared formula exception of ElneNia.SoltaRo.Plugin.Common under the plugin's name.
namespace ElneNia.SoltaRo.Plugin.Adaptive.Exceptions;

public class TooFewParametersException : Common.Plugin.Datasource.Calculation.Formulas.Exceptions.TooFewParametersException
{
    public TooFewParametersException(int minArguments) : base(minArguments) { }
}
