namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an invalid parameter is provided.
/// </summary>
class InvalidParametersAnyErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersAnyErrorException"/> class.
    /// </summary>
    /// <param name="name">The name of the parameter.</param>
    /// /// <param name="errorValue">The invalid error value.</param>
    public InvalidParametersAnyErrorException(string name, string errorValue)
        : base($"Error value found for parameter '{name}': {errorValue}.") { }
}
