using MailKit.Net.Smtp;
using MimeKit;

namespace ElneNia.SoltaRo.Plugin.Office365.Utils;

/// <summary>
/// An SMTP client that sends to the recipients the server accepts and skips the ones it refuses,
/// where MailKit's client would stop the whole message. The send still fails when no recipient is
/// accepted.
/// </summary>
public class SmtpClientIgnoreBadRecipients : SmtpClient
{
    public List<MailboxAddress> SkippedRecipients { get; } = new();

    protected override void OnRecipientNotAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response)
    {
        SkippedRecipients.Add(mailbox);
    }
}
