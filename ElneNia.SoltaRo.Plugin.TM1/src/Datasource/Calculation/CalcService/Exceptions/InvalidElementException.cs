/*
 * Defines the exception for an element that is invalid or can't be found. Each constructor builds
 * a fixed message from whatever location details the caller has: element name, hierarchy, subset
 * or position index. Every message overload has a twin that also takes an inner exception and
 * passes it on as the cause, with the same text.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;

public class InvalidElementException : Exception
{
    /// <summary>
    /// Uses the caller's text unchanged as the message.
    /// </summary>
    public InvalidElementException(string msg) : base(msg)
    {
    }
    public InvalidElementException(string msg, Exception inner) : base(msg, inner)
    {
    }
    /// <summary>
    /// The dimension name fills both the dimension and hierarchy slots, so ("Region", "North")
    /// gives "Invalid or missing element: [Region].[Region].[North]."
    /// </summary>
    public InvalidElementException(string dimension, string elementName) :
        base($"Invalid or missing element: [{dimension}].[{dimension}].[{elementName}].")
    {
    }
    /// <summary>
    /// A literal null third argument can't be resolved at compile time, because it also matches the
    /// three-string hierarchy overload.
    /// </summary>
    public InvalidElementException(string dimension, string elementName, Exception inner) :
        base($"Invalid or missing element: [{dimension}].[{dimension}].[{elementName}].", inner)
    {
    }
    /// <summary>
    /// The word "dimension" is fixed here; use the three-argument index overload to supply a
    /// different word.
    /// </summary>
    public InvalidElementException(string dimension, int elementIndex) :
        base($"Invalid or missing dimension element from {dimension} at index: {elementIndex}.")
    {
    }
    public InvalidElementException(string dimension, int elementIndex, Exception inner) :
        base($"Invalid or missing dimension element from {dimension} at index: {elementIndex}.", inner)
    {
    }
    /// <summary>
    /// The caller's type word goes just before "element". For example, type "leaf" gives "Invalid
    /// or missing leaf element from …".
    /// </summary>
    public InvalidElementException(string type, string dimension, int index) :
    base($"Invalid or missing {type} element from {dimension} at index: {index}.")
    {
    }
    public InvalidElementException(string type, string dimension, int index, Exception inner) :
        base($"Invalid or missing {type} element from {dimension} at index: {index}.", inner)
    {
    }
    /// <summary>
    /// Use this overload when the hierarchy name differs from the dimension name.
    /// </summary>
    public InvalidElementException(string dimension, string hierarchy, string elementName) :
    base($"Invalid or missing element: [{dimension}].[{hierarchy}].[{elementName}].")
    {
    }
    public InvalidElementException(string dimension, string hierarchy, string elementName, Exception inner) :
        base($"Invalid or missing element: [{dimension}].[{hierarchy}].[{elementName}].", inner)
    {
    }
    /// <summary>
    /// Names the subset without a hierarchy, and ends with the element name rather than an index.
    /// </summary>
    public InvalidElementException(string type, string dimension, string subset, string elementName) :
    base($"Invalid or missing {type} element from [{dimension}].[{subset}] subset: {elementName}.")
    {
    }
    public InvalidElementException(string type, string dimension, string subset, string elementName, Exception inner) :
        base($"Invalid or missing {type} element from [{dimension}].[{subset}] subset: {elementName}.", inner)
    {
    }
    /// <summary>
    /// Gives the full dimension, hierarchy and subset path before the element name.
    /// </summary>
    public InvalidElementException(string type, string dimension, string hierarchy, string subset, string elementName) :
    base($"Invalid or missing {type} element from [{dimension}].[{hierarchy}].[{subset}] subset: {elementName}.")
    {
    }
    public InvalidElementException(string type, string dimension, string hierarchy, string subset, string elementName, Exception inner) :
        base($"Invalid or missing {type} element from [{dimension}].[{hierarchy}].[{subset}] subset: {elementName}.", inner)
    {
    }
    /// <summary>
    /// Reports a position inside the subset instead of an element name.
    /// </summary>
    public InvalidElementException(string type, string dimension, string subset, int index) :
    base($"Invalid or missing {type} element from [{dimension}].[{subset}] subset at index: {index}.")
    {
    }
    public InvalidElementException(string type, string dimension, string subset, int index, Exception inner) :
        base($"Invalid or missing {type} element from [{dimension}].[{subset}] subset at index: {index}.", inner)
    {
    }
}
