/*
 * Raised when a journal entry status read from the database has an unexpected value; both
 * overloads show the same message, one also carrying the underlying exception.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class InvalidJournalStatusException : Exception
{
  public InvalidJournalStatusException(string status) : base(
    $"An unexpected journal entry status value was encountered in the database: '{status}'.  Please contact the administrator for assistance.")
  {
  }

  public InvalidJournalStatusException(Exception exception, string status) : base(
    $"An unexpected journal entry status value was encountered in the database: '{status}'.  Please contact the administrator for assistance.",
    exception)
  {
  }
}
