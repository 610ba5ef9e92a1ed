/*
 * Raised for a missing dimension; the overload taking an exception reports a retrieval error and
 * wraps that exception as its cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class DimensionDoesNotExistException : Exception
{
  public DimensionDoesNotExistException(string dimension) : base($"The requested dimension does not exist: '{dimension}'.") {}

    public DimensionDoesNotExistException(Exception exception, string dimension)
        : base($"Encountered an error while trying to retrieve dimension: '{dimension}'. Operation failed.", exception) { }
}
