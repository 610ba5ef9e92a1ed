/*
 * Keeps a lock-guarded list of users' journal editing sessions and closes every listed session's
 * open entries on request, working on a copy of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

/// <summary>
/// Tracks every user's journal editing session, so that all open journal entries can be closed
/// at once.
/// </summary>
public class GlobalEditJEService : IGlobalEditJEService
{
    private readonly object _lock = new();
    private readonly List<UserEditJEService> _userSessions = new();

    public void RegisterUserSession(UserEditJEService userEditJobService)
    {
        lock (_lock)
            _userSessions.Add(userEditJobService);
    }

    public void UnregisterUserSession(UserEditJEService userEditJobService)
    {
        lock (_lock)
            _userSessions.Remove(userEditJobService);
    }

    public async Task CloseAllOpenJobs()
    {
        List<UserEditJEService> list;
        // The copy is taken under the lock so that sessions can register or unregister during the
        // awaits below without changing the list being looped over. An await cannot sit inside a
        // lock.
        lock (_lock)
            list = _userSessions.ToList();

        foreach (var userEditJEService in list)
            await userEditJEService.CloseAll(true);
    }

    public void Dispose()
    {
    }
}
