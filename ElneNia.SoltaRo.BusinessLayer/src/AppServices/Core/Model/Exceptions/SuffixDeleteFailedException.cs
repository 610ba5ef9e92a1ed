/*
 * Reports a failed deletion of a SoltaRo entry suffix, naming suffix ID and cube; the overload
 * taking an exception wraps it as InnerException.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class SuffixDeleteFailedException : Exception
{
  public SuffixDeleteFailedException(string cubeName, string suffixId) : base(
    $"Failed to delete SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'.") {}

  public SuffixDeleteFailedException(Exception exception, string cubeName, string suffixId) : base(
    $"Encountered an error while trying to delete SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
