/*
 * Exception for an invalid or missing cube, naming the cube in quotes.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;

class InvalidCubeException : Exception
{
    public InvalidCubeException(string cube) : base($"Invalid or missing cube: '{cube}'.") { }
}
