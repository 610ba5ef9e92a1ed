/*
 * Reports a failed update of a SoltaRo entry suffix, naming suffix ID and cube; the overload
 * taking an exception wraps it as InnerException.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class SuffixUpdateFailedException : Exception
{
  public SuffixUpdateFailedException(string cubeName, string suffixId) : base(
    $"Failed to update SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'.") {}

  public SuffixUpdateFailedException(Exception exception, string cubeName, string suffixId) : base(
    $"Encountered an error while trying to update SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
