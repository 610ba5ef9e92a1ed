/*
 * Raised for a missing dimension element, shown as a bracketed dimension and element pair; the
 * wrapping overload reports a retrieval error and keeps the original cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class ElementDoesNotExistException : Exception
{
  public ElementDoesNotExistException(string dimension, string element) :
    base($"The requested dimension element does not exist: '[{dimension}].[{element}]'.") {}

  public ElementDoesNotExistException(Exception exception, string dimension, string element) : base(
    $"Encountered an error while trying to retrieve dimension element: '[{dimension}].[{element}]'. Operation failed.",
    exception) {}
}
