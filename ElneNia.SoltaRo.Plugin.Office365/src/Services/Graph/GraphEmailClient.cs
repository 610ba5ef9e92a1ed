/*
 * Turns a MimeKit message into a Microsoft Graph message and sends it as the signed-in user. Body
 * parts that are attachments, or that carry a Content-ID, are decoded into file attachments, and
 * Content-ID parts are marked inline so an HTML body can refer to them. Recipients, body and
 * priority are mapped over. The result is posted to the user's sendMail endpoint through the Graph
 * client that the base class builds from the Microsoft 365 service factory.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using MimeKit;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph;

/// <summary>
/// Sends a built MIME message as the signed-in user through Graph's sendMail: subject, body,
/// recipients, importance and every attachment or inline image are carried over.
/// </summary>
public class GraphEmailClient : GraphClient
{
    private readonly ILogger _logger;

    public GraphEmailClient(IOffice365ServiceFactory office365ServiceFactory, ILogger logger) : base(office365ServiceFactory)
    {
        _logger = logger;
    }

    public async Task SendEmailMessage(MimeMessage message, CancellationToken cancellationToken)
    {
        // Each mailbox of a To, Cc or Bcc list becomes a Graph recipient with its address and
        // display name; an empty list gives an empty recipient list.
        List<Recipient> Recipients(InternetAddressList list) =>
            list.Mailboxes.Select(x => new Recipient { EmailAddress = new EmailAddress { Address = x.Address, Name = x.Name } }).ToList();

        var attachments = new List<Attachment>();
        // A part is taken when it is an attachment or has a Content-ID, so inline images
        // referenced by "cid:" links in the HTML are carried over too.
        foreach (var part in message.BodyParts.OfType<MimePart>().Where(x => x.IsAttachment || x.ContentId != null))
        {
            using var stream = new MemoryStream();
            // Decoding removes the transfer encoding (for example base64), so the bytes collected
            // are the file's real content.
            await part.Content.DecodeToAsync(stream, cancellationToken);
            // A part with no file name is named after its Content-ID, and IsInline is true only
            // for parts that are not attachments.
            attachments.Add(new FileAttachment
            {
                OdataType = "#microsoft.graph.fileAttachment",
                Name = part.FileName ?? part.ContentId,
                ContentType = part.ContentType.MimeType,
                ContentId = part.ContentId,
                IsInline = !part.IsAttachment,
                ContentBytes = stream.ToArray()
            });
        }

        // The HTML body is used when present, otherwise the plain-text body. Priority Urgent maps
        // to High, NonUrgent to Low, and anything else to Normal.
        var graphMessage = new Message
        {
            Subject = message.Subject,
            Body = message.HtmlBody != null
                ? new ItemBody { ContentType = BodyType.Html, Content = message.HtmlBody }
                : new ItemBody { ContentType = BodyType.Text, Content = message.TextBody },
            ToRecipients = Recipients(message.To),
            CcRecipients = Recipients(message.Cc),
            BccRecipients = Recipients(message.Bcc),
            Importance = message.Priority == MessagePriority.Urgent ? Importance.High
                : message.Priority == MessagePriority.NonUrgent ? Importance.Low : Importance.Normal,
            Attachments = attachments
        };

        try
        {
            _logger.LogDebug("Sending email through Graph: " + message.Subject);
            // SaveToSentItems keeps a copy in the sender's Sent Items folder.
            await Client.Me.SendMail.PostAsync(new SendMailPostRequestBody { Message = graphMessage, SaveToSentItems = true },
                cancellationToken: cancellationToken);
        }
        catch (ODataError ex)
        {
            // Only Graph OData errors are rewrapped, with their code and message. Other failures,
            // such as cancellation, reach the caller unchanged.
            throw new Exception(
                $"Graph - Unable to send email: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
    }
}
