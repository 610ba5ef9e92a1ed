/*
 * Raised when the Planning Analytics server runs an unsupported version; it carries no cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class TM1UnsupportedVersionException : Exception
{
  public TM1UnsupportedVersionException() : base("The Planning Analytics server is running a version which is not supported.") {}
}
