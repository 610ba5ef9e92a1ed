namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a value error is found.
/// </summary>
public class InvalidParametersNameErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersNameErrorException"/> class.
    /// </summary>
    public InvalidParametersNameErrorException()
        : base("Failed due to #NAME? error in one or more function parameters.") { }
}
