/*
 * Reports a failed deletion of a SoltaRo entry by number, optionally wrapping the exception that
 * caused it.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class JournalDeleteFailedException : Exception
{
  public JournalDeleteFailedException(string jeNumber) : base($"Failed to delete SoltaRo entry: '{jeNumber}'.") {}

  public JournalDeleteFailedException(Exception exception, string jeNumber) : base(
    $"Encountered an error while trying to delete SoltaRo entry: '{jeNumber}'. Operation failed.", exception) {}
}
