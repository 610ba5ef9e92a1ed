/*
 * Signals that the Planning Analytics server is not connected, with no cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class TM1NotConnectedException : Exception
{
  public TM1NotConnectedException() : base("The Planning Analytics server is not connected.") {}
}
