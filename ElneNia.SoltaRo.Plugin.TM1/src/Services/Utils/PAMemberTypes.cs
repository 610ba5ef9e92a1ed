using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

/// <summary>
/// Denotes the type of the TM1Member
/// </summary>
public enum PAMemberTypes
{
    /// <summary>
    /// Simple is the default value, 0, for an unset member type.
    /// </summary>
    Simple,
    Consolidated,
    String
}
