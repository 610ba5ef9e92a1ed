/*
 * Raised when no SQL server connection can be made; the wrapping overload appends the cause's
 * message and keeps the cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class SQLServerConnectionFailedException : Exception
{
  public SQLServerConnectionFailedException() : base(
    "Unable to establish a connection to the specified SQL server.") {}

  public SQLServerConnectionFailedException(Exception exception) : base(
    $"Unable to establish a connection to the specified SQL server: {exception.Message}", exception) {}
}
