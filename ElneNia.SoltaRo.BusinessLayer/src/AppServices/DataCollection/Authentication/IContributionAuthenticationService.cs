/*
 * Reads contribution license info, the contribution contact users, with or without a workspace id,
 * and the workspace settings linked to an email address.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;

public interface IContributionAuthenticationService
{
    ContributionLicenseInfo GetContributionLicenseInfo();
    List<ContributionContactUser> GetContributionUsers(string workspaceId);
    List<ContributionContactUser> GetContributionUsers();
    List<WorkspaceSettings> GetWorkspacesForUser(string emailAddress);
}
