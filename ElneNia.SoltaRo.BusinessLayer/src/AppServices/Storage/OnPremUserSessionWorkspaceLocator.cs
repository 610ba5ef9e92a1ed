using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;

/// <summary>
/// The workspace of the signed-in user's session (one per circuit).
/// </summary>
public class OnPremUserSessionWorkspaceLocator : IWorkspaceLocator
{
    private readonly IUserSession _userSession;

    public OnPremUserSessionWorkspaceLocator(IUserSession userSession)
    {
        _userSession = userSession;
    }

    public string GetWorkspaceId()
    {
        return _userSession.GetWorkspaceId();
    }
}
