/*
 * Raised when a journal entry filter value is not recognised for a filter type; both overloads
 * show nearly the same text, one also keeping the causing exception.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class InvalidJournalFilterException : Exception
{
  public InvalidJournalFilterException(string filterType) : base(
    $"An invalid journal entry filter value was encountered for type: '{filterType}'.  Please contact the administrator for assistance.")
  {
  }

  public InvalidJournalFilterException(Exception exception, string filterType) : base(
    $"An invalid journal entry filter value was encountered for type: '{filterType}'.Please contact the administrator for assistance.",
    exception)
  {
  }
}
