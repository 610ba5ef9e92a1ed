namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an invalid parameter is provided.
/// </summary>
public class InvalidParametersRefErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersRefErrorException"/> class.
    /// </summary>
    public InvalidParametersRefErrorException()
        : base("Failed due to #REF! error in one or more function parameters.") { }
}
