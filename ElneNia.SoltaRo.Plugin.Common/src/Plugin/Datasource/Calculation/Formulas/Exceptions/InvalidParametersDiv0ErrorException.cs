namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when an invalid parameter is provided.
/// </summary>
public class InvalidParametersDiv0ErrorException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="InvalidParametersDiv0ErrorException"/> class.
    /// </summary>
    public InvalidParametersDiv0ErrorException()
        : base("Failed due to #DIV/0! error in one or more function parameters.") { }
}
