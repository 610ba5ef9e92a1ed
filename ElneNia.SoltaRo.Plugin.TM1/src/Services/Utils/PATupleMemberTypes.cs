namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

/// <summary>
/// Denotes the type of the tuple member
/// </summary>
public enum PATupleMemberTypes
{
    /// <summary>
    /// Unknown is the default value, 0, for an unset tuple member type.
    /// </summary>
    Unknown,
    Regular,
    All,
    Measure,
    Formula
}
