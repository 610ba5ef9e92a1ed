/*
 * Signals that intercompany eliminations are off for a cube; the wrapping overload instead reports
 * that the check itself failed.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class IntercoNotEnabledException : Exception
{
  public IntercoNotEnabledException(string cubeName) : base(
    $"Intercompany eliminations is not enabled for cube '{cubeName}'.") {}

  public IntercoNotEnabledException(Exception exception, string cubeName) : base(
    $"Encountered an error while checking to see if intercompany eliminations are enabled for '{cubeName}'.",
    exception) {}
}
