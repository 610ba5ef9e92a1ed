/*
 * Builds a MIME message from the email details and sends it through Graph or through SMTP with
 * SendGrid, Office365 OAuth2 or basic server settings. The flow checks recipients, parses
 * addresses, builds text and HTML bodies with inline images and attachments, applies the throttle,
 * takes a send semaphore for up to 30 seconds, sends, then releases it. Both semaphores are static
 * and shared by every instance. The list of send times belongs to each instance.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MessagePriority = MimeKit.MessagePriority;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.Utils.Static.Logging;
using ElneNia.Utils.Static.LinqExtensions;
using SmtpClientIgnoreBadRecipients = ElneNia.SoltaRo.Plugin.Office365.Utils.SmtpClientIgnoreBadRecipients;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email
{
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Static, so throttle checks from every instance run one at a time and the prune, wait and
        /// record steps on the send list do not interleave.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlimThrottle = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Static single-slot gate that lets one message be sent at a time across all instances;
        /// SendEmail waits on it for at most 30 seconds.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlimSingleFilePlease = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Times of sends that passed the throttle, appended in order so the first entry is the
        /// oldest; pruned on each EnforceThrottle call.
        /// </summary>
        private readonly List<DateTime> _messageSends = new List<DateTime>();

        /// <summary>
        /// streamFactory is used when there are inline images, and office365ServiceFactory when the
        /// auth type is Graph or Office365. Throws on no recipients, a missing SendGrid key, an
        /// Office365 connect or auth failure, or an address that cannot be parsed.
        /// </summary>
        public async Task SendEmail(EmailDistributorSettings emailSettings, EmailDetails details,
            ILogger logger, StreamFactory streamFactory = null, IOffice365ServiceFactory office365ServiceFactory = null, CancellationToken cancellationToken = default)
        {
            logger.LogCall(this, new Dictionary<string, string>
            {
                { "TO", details.TO.ToDelimitedList(", ")},
                { "CC", details.CC},
                { "BCC", details.BCC},
                { "From", details.From},
                { "Subject", details.Subject},
            });

            if (!details.HasRecipients())
            {
                throw new Exception("Missing Recipients for email step");
            }

            // Null collections become empty, so the image and attachment loops below need no null
            // checks.
            details.ImageStreams = details.ImageStreams ?? new Dictionary<string, Stream>();
            details.Files = details.Files ?? new List<EmailFile>();

            // Clears these defaults on the caller's settings object; the message below is built
            // only from details and fixed fallbacks.
            emailSettings.DefaultPriority = null;
            emailSettings.DefaultFrom = null;
            emailSettings.DefaultBCC = null;
            emailSettings.DefaultCC = null;
            emailSettings.DefaultSubject = null;
            emailSettings.DefaultMessage = null;

            logger.LogDebug("Preparing to email file " + string.Join(", ", details.Files.Select(x => x.OutputFileName)));

            logger.LogDebug("Recipient list contains the following elements:");
            logger.LogDebug($"TO: {string.Join(";", (details.TO))}");
            logger.LogDebug($"CC: {details.CC}");
            logger.LogDebug($"BCC: {details.BCC}");

            using var message = new MimeMessage();

            // With no From, a fixed display name and no-reply address are used; otherwise the same
            // string serves as both name and address.
            var fromName = string.IsNullOrEmpty(details.From) ? "SoltaRo" : details.From;
            var fromAddress = string.IsNullOrEmpty(details.From) ? "noreply@sender.example" : details.From;

            message.From.Add(new MailboxAddress(fromName, fromAddress));

            // See: https://www.ietf.org/rfc/rfc2822.txt
            AddEmails(message.To, details.TO?.ToList(), logger);
            // CC and BCC are semicolon-delimited strings, and empty pieces are dropped:
            // "a@x;;b@x;" yields a@x and b@x.
            AddEmails(message.Cc, details.CC?.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList(), logger);
            AddEmails(message.Bcc, details.BCC?.Split(';').Where(s => !string.IsNullOrEmpty(s)).ToList(), logger);

            // Case-sensitive exact match on "Low" or "High"; any other value, including null,
            // gives Normal priority.
            message.Priority = details.Priority == "Low"
                ? MessagePriority.NonUrgent
                : (details.Priority == "High"
                    ? MessagePriority.Urgent
                    : MessagePriority.Normal);
            message.Subject = string.IsNullOrEmpty(details.Subject) ? "SoltaRo Job Complete" : details.Subject;

            var messageBody = "Please find your reports from SoltaRo attached.";
            var htmlMessageBody = messageBody;

            // The text body gets the message unchanged. If the message contains "<html", "<div" or
            // "<br" in any case, the HTML body takes it as is. Otherwise each tab becomes four
            // non-breaking-space entities and each CRLF becomes <br/>.
            if (!string.IsNullOrEmpty(details.Message))
            {
                messageBody = details.Message;

                var lowerMsg = details.Message.ToLower();
                if (lowerMsg.Contains("<html") || lowerMsg.Contains("<div") || lowerMsg.Contains("<br"))
                {
                    htmlMessageBody = details.Message;
                }
                else
                {
                    htmlMessageBody = details.Message
                        .Replace("\t", "&nbsp&nbsp&nbsp&nbsp")
                        .Replace("\r\n", "<br/>");
                }
            }

            // Each image key serves as a placeholder in the body. For key "chart1", "See chart1"
            // becomes "See <img src='cid:chart1'/>" in HTML and "See [IMAGE]" in text.
            foreach (var imageName in details.ImageStreams.Keys.ToList())
            {
                htmlMessageBody = htmlMessageBody.Replace(imageName, $"<img src='cid:{imageName}'/>");
                messageBody = messageBody.Replace(imageName, "[IMAGE]");
            }

            var bodyBuilder = new BodyBuilder()
            {
                TextBody = messageBody,
                HtmlBody = htmlMessageBody
            };

            // Each image is copied into a factory stream before being linked. The ContentId is set
            // to the key so it matches the cid references written above. Every image is labelled
            // image/jpeg.
            foreach (var imageStreamKeyValuePair in details.ImageStreams)
            {
                var imageStream = imageStreamKeyValuePair.Value;
                imageStream.Rewind();

                var safeImageReference = streamFactory.CreateStream();
                imageStream.Rewind();
                await imageStream.CopyToAsync(safeImageReference, true);

                bodyBuilder.LinkedResources.Add(imageStreamKeyValuePair.Key, safeImageReference, new ContentType("image", "jpeg"))
                    .ContentId = imageStreamKeyValuePair.Key;
            }

            // GetFileStream may reload the content from a temp file, and it throws if the file has
            // neither a stream nor a temp file. Files whose stream fails HasContent are left out.
            foreach (var file in details.Files)
            {
                var bodyPartStream = file.GetFileStream();

                if (bodyPartStream.HasContent())
                {
                    await bodyBuilder.Attachments.AddAsync(file.OutputFileName, bodyPartStream, cancellationToken);
                }
            }

            message.Body = bodyBuilder.ToMessageBody();

            // Cancellation is checked before the throttle, before the semaphore and after it, so a
            // cancelled call stops before any connection is opened.
            cancellationToken.CheckCancel();

            await EnforceThrottle(emailSettings, logger, cancellationToken);

            cancellationToken.CheckCancel();
            // Waits up to 30,000 ms. On timeout it logs and sends anyway, and the finally block
            // releases only when the semaphore was acquired.
            var email_mutex_acquired = await _semaphoreSlimSingleFilePlease.WaitAsync(30 * 1000, cancellationToken);
            if (!email_mutex_acquired)
            {
                logger.LogError("Email Mutex was not acquired after waiting 30 seconds. Proceeding without the Mutex.");
            }

            cancellationToken.CheckCancel();
            try
            {
                logger.LogDebug($"Sending Email: {message.Subject}");

                if (emailSettings.EmailAuthType == SMTPAuthenticationType.Graph)
                {
                    await new GraphEmailClient(office365ServiceFactory, logger).SendEmailMessage(message, cancellationToken);
                }
                else
                {
                    using var client = new SmtpClientIgnoreBadRecipients();

                    if (emailSettings.EmailAuthType == SMTPAuthenticationType.SendGrid)
                    {
                        if (string.IsNullOrEmpty(emailSettings.SendGridApiKey))
                        {
                            throw new Exception("Missing SendGrid API Key");
                        }

                        // Port 587 with STARTTLS; the literal user name "apikey" goes with the key
                        // as password.
                        await client.ConnectAsync("smtp.sendgrid.net", 587, MailKit.Security.SecureSocketOptions.StartTls, cancellationToken);
                        await client.AuthenticateAsync("apikey", emailSettings.SendGridApiKey, cancellationToken);
                    }
                    else if (emailSettings.EmailAuthType == SMTPAuthenticationType.Office365)
                    {
                        // Any failure in connecting, fetching the token or authenticating is
                        // rethrown as a configuration error, with the original as the inner
                        // exception.
                        try
                        {
                            await client.ConnectAsync("smtp.office365.com", 587, MailKit.Security.SecureSocketOptions.StartTls,
                                cancellationToken);
                            var o365token = await office365ServiceFactory.GetToken("smtp");
                            var auth =
                                new MailKit.Security.SaslMechanismOAuth2(emailSettings.UserName, o365token.AccessTokenNew);
                            await client.AuthenticateAsync(auth, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Office365 email settings not configured correctly.", ex);
                        }
                    }
                    else if (emailSettings.EmailAuthType == SMTPAuthenticationType.Basic)
                    {
                        // UseSSL selects STARTTLS; otherwise Auto leaves the choice to MailKit
                        // based on the port and what the server offers.
                        await client.ConnectAsync(emailSettings.ServerName, emailSettings.Port,
                            emailSettings.UseSSL ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.Auto,
                            cancellationToken);

                        // Authenticates when either credential is set; with both empty, the
                        // message is sent without authentication.
                        if (!string.IsNullOrEmpty(emailSettings.UserName) || !string.IsNullOrEmpty(emailSettings.Password))
                        {
                            await client.AuthenticateAsync(emailSettings.UserName, emailSettings.Password, cancellationToken);
                        }
                    }

                    await client.SendAsync(message, cancellationToken);
                }
                logger.LogDebug("Sending email complete!");
            }
            finally
            {
                if (email_mutex_acquired)
                {
                    _semaphoreSlimSingleFilePlease.Release();
                }
            }
        }

        /// <summary>
        /// With count 2 and window 60 s, a third send inside the window leaves three entries, which
        /// is more than 2, so the call waits. Setting both values to zero turns the throttle off.
        /// </summary>
        private async Task EnforceThrottle(EmailDistributorSettings emailSettings, ILogger logger, CancellationToken cancellationToken)
        {
            if (emailSettings.MessageThrottleCount == 0 && emailSettings.MessageThrottleSeconds == 0)
            {
                return;
            }

            await _semaphoreSlimThrottle.WaitAsync(cancellationToken);
            try
            {
                logger.LogDebug("Checking for throttle. Semaphore acquired");
                var now = DateTime.Now;

                // Drops entries older than MessageThrottleSeconds, so only sends inside the window
                // are counted.
                _messageSends.RemoveAll(x => (now - x).TotalSeconds > emailSettings.MessageThrottleSeconds);

                if (_messageSends.Count > emailSettings.MessageThrottleCount)
                {
                    DateTime firstSent = _messageSends.First();
                    // Waits until the oldest entry leaves the window, plus one second. With a 60 s
                    // window and the oldest sent 45 s ago, the wait is 1000 + 15000 = 16000 ms.
                    int millisecondsToWait = (int)(1000 + (firstSent.AddSeconds(emailSettings.MessageThrottleSeconds) - DateTime.Now).TotalMilliseconds);

                    if (millisecondsToWait > 0)
                    {
                        logger.LogDebug($"Waiting {millisecondsToWait}ms.");
                        await Task.Delay(millisecondsToWait, cancellationToken);
                        logger.LogDebug("Waiting complete");
                    }
                }

                // Records the time after any wait, so the entry reflects when the send actually
                // went ahead.
                _messageSends.Add(DateTime.Now);
            }
            finally
            {
                _semaphoreSlimThrottle.Release();
            }
        }

        /// <summary>
        /// Adds each non-blank address via MailboxAddress.Parse. An entry holding commas is split
        /// and handled by a recursive call, so "a@x,b@x" adds two mailboxes. A parse failure is
        /// logged and rethrown, which aborts the whole send.
        /// </summary>
        private void AddEmails(InternetAddressList collection, List<string> addresses, ILogger logger)
        {
            if (addresses == null)
            {
                return;
            }

            foreach (var address in addresses)
            {
                //do some poorly formatted emails have multiple addresses separated by commas instead of semicolons?
                if (address.Contains(","))
                {
                    AddEmails(collection, address.Split(',').ToList(), logger);
                    continue;
                }
                
                try
                {
                    if (!string.IsNullOrEmpty(address.Trim()))
                    {
                        collection.Add(MailboxAddress.Parse(address));
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error adding email address " + address);
                    throw new Exception("Error adding email address " + address, ex);
                }
            }
        }
    }
}
