/*
 * Reports a failed add or update of a SoltaRo user by ID, optionally wrapping the exception that
 * caused it.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class UserUpdateFailedException : Exception
{
    public UserUpdateFailedException(string userId) : base($"Failed to add or update SoltaRo user: '{userId}'.") { }

    public UserUpdateFailedException(Exception exception, string userId) : base($"Encountered an error while trying to add or update SoltaRo user: '{userId}'. Operation failed.", exception) { }
}
