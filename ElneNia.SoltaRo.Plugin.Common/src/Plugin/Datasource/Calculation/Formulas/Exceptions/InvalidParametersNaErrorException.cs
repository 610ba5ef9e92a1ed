namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an N/A value error is found.
/// </summary>
public class InvalidParametersNaErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersNaErrorException"/> class.
    /// </summary>
    public InvalidParametersNaErrorException()
        : base("Failed due to #N/A error in one or more function parameters.") { }
}
