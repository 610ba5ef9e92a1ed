namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a value error is found.
/// </summary>
public class InvalidParametersValueErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersValueErrorException"/> class.
    /// </summary>
    public InvalidParametersValueErrorException()
        : base("Failed due to #VALUE! error or missing value in one or more function parameters.") { }
}
