/*
 * Reports a failed SoltaRo group deletion for a given cube and group; the second constructor keeps
 * the underlying exception as InnerException and says an error occurred.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class GroupDeleteFailedException : Exception
{
  public GroupDeleteFailedException(string cubeName, string groupName) : base(
    $"Failed to delete SoltaRo group '{groupName}' for cube: '{cubeName}'.") {}

  public GroupDeleteFailedException(Exception exception, string cubeName, string groupName) : base(
    $"Encountered an error while trying to delete SoltaRo group '{groupName}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
