/*
 * Raised when the Planning Analytics connection cannot impersonate; it carries no cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class TM1ImpersonationNotSupported : Exception
{
  public TM1ImpersonationNotSupported() : base("The Planning Analytics server connection does not support impersonation.") {}
}
