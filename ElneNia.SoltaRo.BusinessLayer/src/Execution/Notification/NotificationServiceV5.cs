/*
 * Sends an HTML email over SMTP using the stored email distributor settings. The string overload
 * splits a semicolon-separated list, drops blank entries and passes the rest to the list overload.
 * The list overload returns silently on an empty list or on unconfigured settings. Oversized
 * bodies are zipped into an attachment, and any failure while building or sending is logged as a
 * warning instead of being thrown.
 */
using System.IO.Compression;
using System.Net.Mail;
using System.Net;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Notification;

public class NotificationServiceV5 : INotificationService
{
    private readonly IDistributorRepositoryService _distributorService;
    private readonly ILogger _logger;

    public NotificationServiceV5(IDistributorRepositoryService distributorService, ILogger<INotificationService> logger)
    {
        _distributorService = distributorService;
        _logger = logger.GetLoggerOrDefault<INotificationService>();
    }

    public void Send(string emailList, string msgBody, string subjectLine)
    {
        // Trimming is used only for the blank check; kept addresses pass on as written, so "a@x;
        // b@y" yields "a@x" and " b@y".
        List<string> toList = emailList?.Split(";").Where(x => !string.IsNullOrEmpty(x.Trim())).ToList();

        if (toList?.Any() != true)
        {
            return;
        }

        Send(toList, msgBody, subjectLine);
    }

    public void Send(List<string> toList, string msgBody, string subjectLine)
    {
        if (toList == null)
            return;

        if (toList.Count <= 0)
            return;

        var settings = _distributorService.GetDistributorSettings<EmailDistributorSettings>();
        if (!settings.IsConfigured)
            return;

        _logger.LogInformation("Job Executor: Sending job results email...");

        try
        {
            using (MemoryStream zipStream = new MemoryStream())
            {
                using (MailMessage msg = new())
                {
                    msg.From = new MailAddress(settings.DefaultFrom, settings.DefaultFrom);

                    toList.ForEach(x =>
                    {
                        msg.To.Add(x);
                    });

                    msg.Subject = subjectLine;
                    msg.IsBodyHtml = true;

                    var maxSizeMb = settings.MaxMessageSize;
                    // The size is in megabytes counted from characters, not encoded bytes: a
                    // 3,145,728-character body gives 3, which is zipped when the limit is 2. A
                    // limit of zero or less turns the check off.
                    float byteSize = (msgBody.Length / 1024f) / 1024f;

                    if (maxSizeMb > 0 && byteSize > maxSizeMb)
                    {
                        msg.Body = "See details attached";
                        // leaveOpen keeps zipStream usable after the archive is disposed.
                        // Disposing the archive before the rewind writes out the zip, so the
                        // attachment is complete.
                        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                        {
                            archive.ZipItem("details.txt", msgBody);
                        }

                        zipStream.Rewind();
                        msg.Attachments.Add(new Attachment(zipStream, "details.zip"));
                    }
                    else
                    {
                        // Line breaks become HTML breaks because the body is sent as HTML.
                        msg.Body = msgBody.Replace(Environment.NewLine, "<br/>");
                    }

                    SmtpClient mailClient = new()
                    {
                        Host = settings.ServerName,
                        Port = settings.Port,
                        EnableSsl = settings.UseSSL,
                        Credentials = string.IsNullOrEmpty(settings.UserName) ? null : new NetworkCredential(settings.UserName, settings.Password)
                    };

                    mailClient.Send(msg);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Job Executor: Encountered error sending Job Results email.");
        }
    }
}
