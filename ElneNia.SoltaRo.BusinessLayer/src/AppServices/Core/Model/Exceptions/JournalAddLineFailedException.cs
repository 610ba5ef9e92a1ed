/*
 * Reports failure to add a line or its elements to a SoltaRo entry; the message names the entry
 * number, and one overload wraps the cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class JournalAddLineFailedException : Exception
{
  public JournalAddLineFailedException(string jeNumber, int lineNumber) : base(
    $"Failed to add line and/or line elements to SoltaRo entry: '{jeNumber}'.") {}

  public JournalAddLineFailedException(Exception exception, string jeNumber, int lineNumber) : base(
    $"Encountered an error while trying to add line and/or line elements to SoltaRo entry: '{jeNumber}'. Operation failed.",
    exception) {}
}
