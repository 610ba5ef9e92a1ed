namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a value error is found.
/// </summary>
public class TooManyParametersException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="TooManyParametersException"/> class.
    /// </summary>
    public TooManyParametersException(int maxArguments)
        : base($"Too many function parameters, expected a maximum of: {maxArguments}.") { }
}
