/*
 * Raised for a missing cube; the second form reports a lookup failure instead and keeps the
 * underlying cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class CubeDoesNotExistException : Exception
{
  public CubeDoesNotExistException(string cube) : base($"The requested cube does not exist: '{cube}'.")
  {
  }

  public CubeDoesNotExistException(Exception exception, string cube)
    : base($"Encountered an error while trying to retrieve cube: '{cube}'. Operation failed.", exception)
  {
  }
}
