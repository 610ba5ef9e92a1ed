/*
 * Reports that a SoltaRo entry suffix for a cube could not be incremented; the overload taking an
 * exception keeps it as the cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class SuffixIncrementFailedException : Exception
{
  public SuffixIncrementFailedException(string cubeName, string suffixId) : base(
    $"Failed to increment SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'.")
  {
  }

  public SuffixIncrementFailedException(Exception exception, string cubeName, string suffixId) : base(
    $"Encountered an error while incrementing SoltaRo entry suffix '{suffixId}' for cube: '{cubeName}'. Operation failed.",
    exception)
  {
  }
}
