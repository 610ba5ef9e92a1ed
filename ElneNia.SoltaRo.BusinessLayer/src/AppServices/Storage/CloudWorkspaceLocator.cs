using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;

/// <summary>
/// In the cloud each customer has its own storage, holding one workspace: "Default", the id the
/// cloud user session gives.
/// </summary>
public class CloudWorkspaceLocator : IWorkspaceLocator
{
    public string GetWorkspaceId()
    {
        return "Default";
    }
}
