using System.Net.Http;

namespace ElneNia.HttpRecorder;

/// <summary>
/// Passes every request to its inner handler and records nothing (HAR logging off).
/// </summary>
public class NullDelegatingHandler : DelegatingHandler
{
}
