/*
 * Reports failure to add header elements to a SoltaRo entry by its number; the overload with an
 * exception keeps that cause as InnerException.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class JournalAddHeaderElementFailedException : Exception
{
  public JournalAddHeaderElementFailedException(string jeNumber) : base(
    $"Failed to add header elements to SoltaRo entry: '{jeNumber}'.") {}

  public JournalAddHeaderElementFailedException(Exception exception, string jeNumber) : base(
    $"Encountered an error while trying to add header elements to SoltaRo entry: '{jeNumber}'. Operation failed.",
    exception) {}
}
