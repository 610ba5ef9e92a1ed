/*
 * Exception for an invalid or missing dimension attribute; both constructors build the same
 * message, and the second also keeps the causing exception as inner.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;

class InvalidAttributeException : Exception
{
    public InvalidAttributeException(string dimension, string attribute) : base($"Invalid or missing dimension attribute: [{dimension}].[{dimension}].[{attribute}].") { }
    public InvalidAttributeException(string dimension, string attribute, Exception exception) : base($"Invalid or missing dimension attribute: [{dimension}].[{dimension}].[{attribute}].", exception) { }
}
