/*
 * Gives access to per-workspace service providers, either all at once or by workspace id.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

public interface IWorkspaceServiceScopeProvider
{
    List<IServiceProvider> GetWorkspaceServiceProviders();
    IServiceProvider GetWorkspaceServiceProviderById(string workspaceId);
}
