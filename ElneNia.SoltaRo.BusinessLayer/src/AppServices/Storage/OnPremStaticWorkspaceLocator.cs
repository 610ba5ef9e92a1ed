using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;

/// <summary>
/// A fixed workspace, for services that run one workspace's jobs outside a user session.
/// </summary>
public class OnPremStaticWorkspaceLocator : IWorkspaceLocator
{
    private readonly string _workspaceId;

    public OnPremStaticWorkspaceLocator(string workspaceId)
    {
        _workspaceId = workspaceId;
    }

    public string GetWorkspaceId()
    {
        return _workspaceId;
    }
}
