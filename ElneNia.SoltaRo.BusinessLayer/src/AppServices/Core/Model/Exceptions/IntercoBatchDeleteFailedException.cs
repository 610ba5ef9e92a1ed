/*
 * Reports failed intercompany batch deletion without naming a cube; one overload wraps the causing
 * exception.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class IntercoBatchDeleteFailedException : Exception
{
  public IntercoBatchDeleteFailedException() : base("Failed to delete intercompany batches.") {}

  public IntercoBatchDeleteFailedException(Exception exception) : base(
    "Encountered an error while trying to delete intercompany batches.", exception) {}
}
