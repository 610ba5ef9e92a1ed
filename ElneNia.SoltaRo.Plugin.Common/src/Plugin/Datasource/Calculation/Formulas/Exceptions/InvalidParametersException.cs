namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an invalid parameter is provided.
/// </summary>
public class InvalidParametersException : Exception 
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersException"/> class.
    /// </summary>
    /// <param name="name">The name of the parameter.</param>
    /// /// <param name="value">The invalid value.</param>
    public InvalidParametersException(string name, string value)
        : base($"Invalid value for function parameter '{name}': {value}.") { }
}
