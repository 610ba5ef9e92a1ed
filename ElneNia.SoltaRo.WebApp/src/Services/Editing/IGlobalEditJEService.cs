/*
 * Declares a shared registry for UserEditJEService sessions, with register, unregister and
 * close-all operations.
 */
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public interface IGlobalEditJEService : IDisposable
{
    public void RegisterUserSession(UserEditJEService userEditJobService);

    public void UnregisterUserSession(UserEditJEService userEditJobService);

    public Task CloseAllOpenJobs();
}
