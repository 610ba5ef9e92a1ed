using System.Security.Cryptography;
using System.Text;

namespace ElneNia.SoltaRo.WebApp.UI.Reports;

/// <summary>
/// Hash of a string, used to tell whether a report query is the same as the last one.
/// </summary>
internal static class StringHashExtensions
{
    /// <summary>Hex SHA-256 of the text's UTF-8 bytes.</summary>
    public static string Hash(this string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
