using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
/// <summary>
/// Denotes that the dimension is not valid
/// </summary>
public class InvalidDimensionException : Exception
{
    /// <summary>
    /// Denotes that the dimension is not valid
    /// </summary>
    public InvalidDimensionException(string dimension) : base($"Invalid or missing dimension: '{dimension}'.") { }
    /// <summary>
    /// Denotes that the dimension is not valid
    /// </summary>
    public InvalidDimensionException(string dimension, Exception innerException) : base($"Invalid or missing dimension: '{dimension}'.", innerException) { }
}
