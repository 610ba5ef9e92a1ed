namespace ElneNia.SoltaRo.Plugin.Common.Utils;

/// <summary>
/// Process-wide settings that the start of each host program sets.
/// </summary>
public static class Globals
{
	/// <summary>
	/// The mode the running program was started in; None until the start sets it.
	/// </summary>
	public static ApplicationModeEnum ApplicationMode { get; set; } = ApplicationModeEnum.None;

	/// <summary>
	/// When set, numeric formula results are written to the logs masked.
	/// </summary>
	public static bool MASK_VALUES_FOR_LOGGING { get; set; }
}
