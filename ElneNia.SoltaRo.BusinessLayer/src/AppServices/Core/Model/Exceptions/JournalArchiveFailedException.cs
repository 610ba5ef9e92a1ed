/*
 * Reports that an existing SoltaRo entry could not be archived; the wrapping overload keeps the
 * underlying exception and says the archive operation failed.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class JournalArchiveFailedException : Exception
{
  public JournalArchiveFailedException(string jeNumber) : base(
    $"Failed to archive existing SoltaRo entry: '{jeNumber}'.") {}

  public JournalArchiveFailedException(Exception exception, string jeNumber) : base(
    $"Encountered an error while trying to archive existing SoltaRo entry: '{jeNumber}'. Archive operation failed.",
    exception) {}
}
