namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession;

/// <summary>
/// Has no members; the constructor does nothing.
/// </summary>
public class UserSessionService : IUserSessionService
{
    public UserSessionService()
    {
    }
}
