/*
 * Same registry contract as the JE and data-collection variants, but it holds UserEditJobService
 * sessions.
 */
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public interface IGlobalEditJobService : IDisposable
{
    public void RegisterUserSession(UserEditJobService userEditJobService);

    public void UnregisterUserSession(UserEditJobService userEditJobService);

    public Task CloseAllOpenJobs();
}
