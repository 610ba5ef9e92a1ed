/*
 * Defines the contract for asynchronously sending one email from distributor settings and message
 * details.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.Utils.Service;
using System.Net.Mail;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email
{
	public interface IEmailService
	{
		/// <summary>
		/// Both factories default to null and the token to none, so callers may omit them.
		/// </summary>
		public Task SendEmail(EmailDistributorSettings emailSettings, EmailDetails details, ILogger logger, StreamFactory streamFactory = null, IOffice365ServiceFactory office365ServiceFactory = null, CancellationToken cancellationToken = default);
	}
}
