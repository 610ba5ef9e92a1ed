/*
 * Raised for a missing hierarchy, shown as a bracketed dimension and hierarchy pair; the overload
 * with an exception reports a retrieval error and keeps the cause as InnerException.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class HierarchyDoesNotExistException : Exception
{
  public HierarchyDoesNotExistException(string dimension, string hierarchy) : base(
    $"The requested dimension hierarchy does not exist: '[{dimension}].[{hierarchy}]'.")
  {
  }

  public HierarchyDoesNotExistException(Exception exception, string dimension, string hierarchy) : base(
    $"Encountered an error while trying to retrieve dimension hierarchy '[{dimension}].[{hierarchy}]': . Operation failed.",
    exception)
  {
  }
}
