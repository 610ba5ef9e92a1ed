namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a value error is found.
/// </summary>
public class TooFewParametersException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="TooFewParametersException"/> class.
    /// </summary>
    public TooFewParametersException(int minArguments)
        : base($"Too few function parameters, expected a minimum of: {minArguments}.") { }
}
