/*
 * Signals that the Planning Analytics server is unavailable; both overloads share one message, one
 * adding a cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class TM1NotAvailableException : Exception
{
  public TM1NotAvailableException() : base("The Planning Analytics server is not available.") {}

    public TM1NotAvailableException(Exception exception) : base("The Planning Analytics server is not available.", exception) {}
}
