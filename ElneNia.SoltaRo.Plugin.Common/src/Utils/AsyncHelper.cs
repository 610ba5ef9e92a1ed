namespace ElneNia.Utils.Static;

/// <summary>
/// Runs an async method to its end from synchronous code. The task runs on the thread pool, so a
/// caller on a UI or request context does not deadlock on its own context.
/// </summary>
public static class AsyncHelper
{
	public static void RunSync(Func<Task> func)
	{
		Task.Run(func).GetAwaiter().GetResult();
	}

	public static T RunSync<T>(Func<Task<T>> func)
	{
		return Task.Run(func).GetAwaiter().GetResult();
	}
}
