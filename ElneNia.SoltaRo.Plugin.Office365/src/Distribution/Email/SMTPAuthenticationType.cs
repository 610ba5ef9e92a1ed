/*
 * Lists the ways email delivery can authenticate, and each Display name gives the readable label
 * for that choice.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email
{
	public enum SMTPAuthenticationType
	{
		[Display(Name = "None")]
		None,

		[Display(Name = "Basic Authentication")]
		Basic,

		[Display(Name = "Microsoft 365 SMTP")]
		Office365,

		[Display(Name = "SendGrid API")]
		SendGrid,

		[Display(Name = "Microsoft 365 Graph")]
		Graph
	}
}
