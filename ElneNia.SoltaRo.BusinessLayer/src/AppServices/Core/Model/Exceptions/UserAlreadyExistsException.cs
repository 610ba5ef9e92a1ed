/*
 * Signals that a user ID already exists; it takes no inner exception.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class UserAlreadyExistsException : Exception
{
    public UserAlreadyExistsException(string userId) : base($"The user already exists: '{userId}'.") { }
}
