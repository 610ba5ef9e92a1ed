/*
 * Reports that an intercompany batch could not be created for a cube and consolidation; the
 * overload taking an exception wraps the underlying failure as InnerException with an
 * error-encountered message.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class IntercoBatchCreateFailedException : Exception
{
  public IntercoBatchCreateFailedException(string cubeName, string consolidationName) : base(
    $"Failed to create intercompany batch for cube '{cubeName}' and consolidation '{consolidationName}'.") {}

  public IntercoBatchCreateFailedException(Exception exception, string cubeName, string consolidationName) : base(
    $"Encountered an error while trying to create intercompany batch for cube '{cubeName}' and consolidation '{consolidationName}'. Operation failed.",
    exception) {}
}
