/*
 * Marks a Teams chat as group, individual, or None.
 */
namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams
{
	public enum TeamsChatType
	{
		None,
		Group,
		Individual
	}
}
