namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a function parameter is missing.
/// </summary>
public class MissingParametersException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="MissingParametersException"/> class.
    /// </summary>
    /// <param name="name">The name of the parameter.</param>
    public MissingParametersException(string name)
        : base($"Missing value for function parameter: '{name}'.") { }
}
