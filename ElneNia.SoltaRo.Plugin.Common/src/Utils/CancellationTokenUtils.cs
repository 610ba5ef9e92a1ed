namespace ElneNia.SoltaRo.BusinessLayer.Utils;

/// <summary>
/// Cancellation checks that the job code, the business layer and the plugins call between steps.
/// </summary>
public static class CancellationTokenUtils
{
	/// <summary>
	/// Throws OperationCanceledException once the token is cancelled.
	/// </summary>
	public static void CheckCancel(this CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
	}
}
