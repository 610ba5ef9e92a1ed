namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a value error is found.
/// </summary>
public class InvalidParametersNumErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersNumErrorException"/> class.
    /// </summary>
    public InvalidParametersNumErrorException()
        : base("Failed due to #NUM! error in one or more function parameters.") { }
}
