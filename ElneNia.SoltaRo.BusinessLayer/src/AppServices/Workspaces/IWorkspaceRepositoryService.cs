/*
 * Stores workspace settings by id and exposes an OnSettingsChanged event.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

public interface IWorkspaceRepositoryService
{
    event Action OnSettingsChanged;

    /// <summary>
    /// Membership cleanup takes the authentication repository service as an argument.
    /// </summary>
    void CleanupWorkspaceMemberships(IAuthenticationRepositoryService authenticationRepositoryService);
    void UpgradeWorkspaces();

    List<WorkspaceSettings> GetAllWorkspaceSettings();
    WorkspaceSettings GetWorkspaceSettings(string workspaceId);
    void SetWorkspaceSettings(WorkspaceSettings setting);
    void DeleteWorkspace(string workspaceSettingsId);
}
