/*
 * Reports a failed SoltaRo group update, naming the cube and the group, with an overload that
 * wraps the underlying exception as its cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class GroupUpdateFailedException : Exception
{
    public GroupUpdateFailedException(string cubeName, string groupName) : base($"Failed to update SoltaRo group '{groupName}' for cube: '{cubeName}'.") {}

  public GroupUpdateFailedException(Exception exception, string cubeName, string groupName) : base(
    $"Encountered an error while trying to update SoltaRo group '{groupName}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
