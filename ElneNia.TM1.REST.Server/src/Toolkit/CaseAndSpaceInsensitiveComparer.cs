using System;
using System.Collections.Generic;

namespace ElneNia.Toolkit.Utils;

/// <summary>
///     Compares names as the server does: ignoring case and spaces (also non-breaking ones), so
///     "Full Name" and "fullname" are the same key.
/// </summary>
public class CaseAndSpaceInsensitiveComparer : IEqualityComparer<string>
{
    public bool Equals(string x, string y)
    {
        return string.Equals(Normalize(x), Normalize(y), StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(string obj)
    {
        return StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(obj) ?? "");
    }

    private static string Normalize(string value)
    {
        return value?.Replace(" ", "").Replace("\u00A0", "");
    }
}
