/*
 * Declares a shared registry to which UserEditContributionProjectService sessions register and
 * unregister themselves, plus one call that closes all open jobs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public interface IGlobalEditDataCollectionService : IDisposable
{
    public void RegisterUserSession(UserEditContributionProjectService userEditJobService);

    public void UnregisterUserSession(UserEditContributionProjectService userEditJobService);

    public Task CloseAllOpenJobs();
}
