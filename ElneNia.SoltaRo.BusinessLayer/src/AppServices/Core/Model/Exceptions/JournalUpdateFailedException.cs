/*
 * Reports a failed update of a SoltaRo entry by number, optionally wrapping the exception that
 * caused it.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class JournalUpdateFailedException : Exception
{
  public JournalUpdateFailedException(string jeNumber) : base(
    $"Failed to update SoltaRo entry: '{jeNumber}'.") {}

  public JournalUpdateFailedException(Exception exception, string jeNumber) : base(
    $"Encountered an error while trying to update SoltaRo entry: '{jeNumber}'. Operation failed.", exception) {}
}
