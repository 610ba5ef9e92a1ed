namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;

/// <summary>
/// An exception that is thrown when a function is not supported.
/// </summary>
public class FunctionNotSupportedException : Exception
{
    /// <summary>
    /// Initialises a new instance of the <see cref="FunctionNotSupportedException"/> class.
    /// </summary>
    /// <param name="name">The name of the function.</param>
    public FunctionNotSupportedException(string name)
        :base($"The function '{name}' is not currently supported.") { }
}
