/*
 * Implements the global edit job service as a no-op: registering or unregistering a session does
 * nothing, and closing all open jobs completes at once.
 */
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public class CloudGlobalEditJobService : IGlobalEditJobService, IDisposable
{
	public void RegisterUserSession(UserEditJobService userEditJobService)
	{
	}

	public void UnregisterUserSession(UserEditJobService userEditJobService)
	{
	}

	public Task CloseAllOpenJobs()
	{
		return Task.CompletedTask;
	}

	public void Dispose()
	{
		// NOOP
	}
}
