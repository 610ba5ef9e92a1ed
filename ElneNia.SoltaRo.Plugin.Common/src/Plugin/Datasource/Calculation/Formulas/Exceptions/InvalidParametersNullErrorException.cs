namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an invalid parameter is provided.
/// </summary>
public class InvalidParametersNullErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersNullErrorException"/> class.
    /// </summary>
    public InvalidParametersNullErrorException()
        : base("Failed due to #NULL! error in one or more function parameters.") { }
}
