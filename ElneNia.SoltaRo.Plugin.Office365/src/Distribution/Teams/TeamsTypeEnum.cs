/*
 * Lists the Teams delivery options, and the Display name labels Graph as Teams Direct.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams
{
	public enum TeamsTypeEnum
	{
		[Display(Name = "None")]
		None,

		[Display(Name = "Teams Direct")]
		Graph,

		[Display(Name = "Teams Bot")]
		Bot
	}
}
