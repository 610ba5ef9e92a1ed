using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;

/// <summary>
/// Uses dimension to create an exception based on user input to an TM1 subset.
/// </summary>
public class InvalidSubsetException : Exception
{
    /// <summary>
    /// Instantiates an invalid subset exception based on its dimension and subset name
    /// </summary>
    public InvalidSubsetException(string dimension, string subset) : base($"Invalid or missing subset: [{dimension}].[{subset}].") { }
    /// <summary>
    /// Instantiates an invalid subset exception based on its dimension and subset name
    /// </summary>
    public InvalidSubsetException(string dimension, string subset, Exception innerException) : base($"Invalid or missing subset: [{dimension}].[{subset}].", innerException) { }
}
