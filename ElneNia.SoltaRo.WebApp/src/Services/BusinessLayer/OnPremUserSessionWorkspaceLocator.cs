using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;

/// <summary>
/// On-prem web app: storage and settings belong to the active workspace of the signed-in user's
/// session.
/// </summary>
public class OnPremUserSessionWorkspaceLocator : IWorkspaceLocator
{
    private readonly IUserSession _userSession;

    public OnPremUserSessionWorkspaceLocator(IUserSession userSession)
    {
        _userSession = userSession;
    }

    public string GetWorkspaceId() => _userSession.GetWorkspaceId();
}
