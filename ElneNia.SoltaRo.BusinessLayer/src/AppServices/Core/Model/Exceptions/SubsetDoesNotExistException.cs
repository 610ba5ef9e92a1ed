/*
 * Raised for a missing subset, shown as a bracketed dimension and subset pair; the overload with
 * an exception reports a retrieval error and keeps the cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class SubsetDoesNotExistException : Exception
{
  public SubsetDoesNotExistException(string dimension, string subset) : base(
    $"The requested dimension subset does not exist: '[{dimension}].[{subset}]'.")
  {
  }

  public SubsetDoesNotExistException(Exception exception, string dimension, string subset) : base(
    $"Encountered an error while trying to retrieve dimension subset: '[{dimension}].[{subset}]'. Operation failed.",
    exception)
  {
  }
}
