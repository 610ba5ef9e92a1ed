using System.Security.Cryptography;
using System.Text;

namespace ElneNia.Utils.Static;

/// <summary>
/// Stable keys for caches and change checks: the same text always gives the same hash, across
/// runs and machines.
/// </summary>
public static class HashUtils
{
	/// <summary>
	/// SHA-256 of the UTF-8 text as lower-case hex; null counts as the empty text.
	/// </summary>
	public static string Hash(string text)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
	}
}
