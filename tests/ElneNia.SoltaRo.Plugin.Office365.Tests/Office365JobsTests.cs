/*
 * Runs the Office 365 plugin's email, Teams and SharePoint distributors and its SharePoint report
 * source against local servers. GraphStandIn answers Graph calls and SmtpStandIn accepts SMTP
 * mail. InitializeAsync starts a fresh Graph server for each test with a signed-in user, a second
 * user and one team site. It then points the static GraphClient.GraphBaseUrl at that server before
 * any distributor is built. Each test builds a distributor through TestHost from settings plus the
 * job step's field dictionary and calls Distribute with one in-memory file. It then checks what
 * the servers recorded: sent mails, chat messages, invites and uploaded drive items.
 */
using System.Text.Json.Nodes;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider;
using ElneNia.Utils.Service;
using GraphServer;
using Microsoft.Extensions.Logging.Abstractions;
using static ElneNia.SoltaRo.Plugin.Office365.Tests.TestHost;

namespace ElneNia.SoltaRo.Plugin.Office365.Tests;

public class Office365JobsTests : IAsyncLifetime
{
    private GraphStandIn _graph;
    private GraphSite _site;
    /// <summary>
    /// Content of every file the tests send; uploads and attachments are compared against these
    /// exact bytes.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF-1.4 report"u8.ToArray();

    public async Task InitializeAsync()
    {
        _graph = await GraphStandIn.StartAsync(new GraphUser("u1", "me@contoso.example", "Me"), "https://contoso-my.sharepoint.example/personal/me/Documents");
        _graph.Users.Add(new GraphUser("u2", "colleague@contoso.example", "Colleague"));
        _site = _graph.AddSite("https://contoso.sharepoint.example/sites/team", "Team", "Documents");
        // A static setting, assigned here so that the plugin's Graph requests in this test go to
        // this test's server.
        GraphClient.GraphBaseUrl = _graph.BaseUrl;
    }

    public async Task DisposeAsync() => await _graph.DisposeAsync();

    /// <summary>
    /// The fields of an email step. EmailTo takes a semicolon-separated list, as the first test
    /// shows, and EmailPriority "High" is expected to arrive as MimeKit's Urgent priority.
    /// </summary>
    private static Dictionary<string, string> EmailStep(string to) => new()
    {
        ["EmailTo"] = to, ["EmailSubject"] = "Monthly reports", ["EmailMessage"] = "Attached.", ["EmailPriority"] = "High"
    };

    [Fact]
    public async Task An_email_with_the_outputs_reaches_the_smtp_server_without_the_refused_recipient()
    {
        // The server refuses only this address when the recipient is given, so the mail still has
        // to reach the other address.
        using var smtp = new SmtpStandIn("nobody@contoso.example");
        var settings = new EmailDistributorSettings { Enabled = true, EmailAuthType = SMTPAuthenticationType.Basic, ServerName = "127.0.0.1", Port = smtp.Port };
        using var distributor = CreateDistributor(settings, EmailStep("ann@contoso.example;nobody@contoso.example"));

        // No temp-file service is passed, and the mail is sent during Distribute itself, unlike in
        // the combined test.
        await distributor.Distribute(new StreamFactory(), null, null, [File("Sales.pdf", Pdf)], NullLogger.Instance, default);

        var (message, recipients) = Assert.Single(smtp.Received);
        Assert.Equal("Monthly reports", message.Subject);
        // These are the SMTP envelope recipients, so the refused address is absent here even
        // though EmailTo listed it.
        Assert.Equal(["ann@contoso.example"], recipients);
        Assert.Equal(MimeKit.MessagePriority.Urgent, message.Priority);
        Assert.Equal("Sales.pdf", Assert.Single(message.Attachments).ContentDisposition.FileName);
    }

    [Fact]
    public async Task Combined_steps_to_the_same_recipients_go_out_as_one_email_with_all_outputs()
    {
        var settings = new EmailDistributorSettings { Enabled = true, EmailAuthType = SMTPAuthenticationType.Graph };
        var step = EmailStep("ann@contoso.example");
        // With combining allowed and a temp-file service passed, Distribute holds the mail back
        // instead of sending it, as the empty SentMails check below shows.
        step["AllowCombineFiles"] = "True";
        using var temp = new TempFiles();
        var first = (IEmailDistributor)CreateDistributor(settings, step);
        var second = (IEmailDistributor)CreateDistributor(settings, step);
        // Same fields with another recipient, so this one must not merge with first.
        var other = (IEmailDistributor)CreateDistributor(settings, new(step) { ["EmailTo"] = "bob@contoso.example" });
        foreach (var (distributor, file) in new[] { (first, "Sales.pdf"), (second, "Costs.pdf"), (other, "Other.pdf") })
            await ((IDistributor)distributor).Distribute(new StreamFactory(), temp, null, [File(file, Pdf)], NullLogger.Instance, default);

        Assert.Empty(_graph.SentMails);
        // Combine returns true for the step with the same recipients and false for the one
        // addressed to another person.
        Assert.True(first.Combine(second));
        Assert.False(first.Combine(other));
        // Both deferred senders run, yet only one mail arrives, so after the merge second has
        // nothing of its own left to send. The mail held by other is never flushed.
        await first.SendDeferredEmails(NullLogger.Instance, new StreamFactory(), default);
        await second.SendDeferredEmails(NullLogger.Instance, new StreamFactory(), default);

        var mail = Assert.Single(_graph.SentMails)!["Message"]!;
        // Attachments keep the distribution order: first's file, then the file merged from second.
        Assert.Equal(["Sales.pdf", "Costs.pdf"], mail["attachments"]!.AsArray().Select(x => x!["name"]!.GetValue<string>()));
    }

    /// <summary>
    /// Temp-file service for the deferred mails. Each name is a GUID plus the extension inside one
    /// fresh temp folder, and Dispose deletes that folder and everything in it.
    /// </summary>
    private sealed class TempFiles : ITempFileService
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        public string CreateTempFile(string extension = "") => Path.Combine(_folder, Guid.NewGuid() + extension);
        public string CreateTempFolder() => Directory.CreateDirectory(Path.Combine(_folder, Guid.NewGuid().ToString())).FullName;
        public void Dispose() => Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task The_same_email_is_sent_through_graph()
    {
        var settings = new EmailDistributorSettings { Enabled = true, EmailAuthType = SMTPAuthenticationType.Graph };
        using var distributor = CreateDistributor(settings, EmailStep("ann@contoso.example"));

        await distributor.Distribute(new StreamFactory(), null, null, [File("Sales.pdf", Pdf)], NullLogger.Instance, default);

        // Graph records each send as a JSON body whose Message property holds the mail under
        // Graph's field names.
        var mail = Assert.Single(_graph.SentMails)!["Message"]!;
        Assert.Equal("Monthly reports", mail["subject"]!.GetValue<string>());
        Assert.Equal("ann@contoso.example", mail["toRecipients"]![0]!["emailAddress"]!["address"]!.GetValue<string>());
        var attachment = mail["attachments"]!.AsArray().Single(x => x!["name"]!.GetValue<string>() == "Sales.pdf")!;
        // Attachment bytes travel base64-encoded in contentBytes, and decoding them must give back
        // Pdf exactly.
        Assert.Equal(Pdf, Convert.FromBase64String(attachment["contentBytes"]!.GetValue<string>()));
    }

    [Fact]
    public async Task A_teams_message_shares_the_outputs_and_carries_a_card_with_its_text_and_image()
    {
        // Four bytes, base64-encoded and embedded below as an inline data URI image in the message
        // HTML.
        var png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47]);
        using var distributor = CreateDistributor(new TeamsDistributorSettings { Enabled = true },
            new() { ["EmailTo"] = "colleague@contoso.example", ["TeamsMessage"] = $"<p>Sales are up.</p><img src=\"data:image/png;base64,{png}\"/>" });

        await distributor.Distribute(new StreamFactory(), null, null, [File("Sales.pdf", Pdf)], NullLogger.Instance, default);

        // Sharing first uploads the output to the root of the signed-in user's own drive, under
        // its file name.
        Assert.Equal(Pdf, _graph.FindByPath(_graph.MyDrive.Id, "Sales.pdf").Content);
        // The address in EmailTo receives exactly one sharing invite.
        Assert.Contains("colleague@contoso.example", Assert.Single(_graph.Invites)!.ToJsonString());
        var message = Assert.Single(_graph.ChatMessages)!;
        var attachments = message["attachments"]!.AsArray();
        Assert.Contains(attachments, x => x!["contentType"]!.GetValue<string>() == "reference" && x["name"]!.GetValue<string>() == "Sales.pdf");
        // The card's content is itself a JSON string, so it is parsed a second time before its
        // body can be read.
        var card = JsonNode.Parse(attachments.Single(x => x!["contentType"]!.GetValue<string>() == "application/vnd.microsoft.card.adaptive")!["content"]!.GetValue<string>())!;
        var body = card["body"]!.AsArray();
        Assert.Contains(body, x => x!["type"]!.GetValue<string>() == "TextBlock" && x["text"]!.GetValue<string>().Contains("Sales are up."));
        Assert.Contains(body, x => x!["type"]!.GetValue<string>() == "Image");
        // The inline image is carried as the message's only hosted content.
        Assert.Single(message["hostedContents"]!.AsArray());
    }

    [Fact]
    public async Task A_sharepoint_step_uploads_into_its_folder_and_creates_it()
    {
        using var distributor = CreateDistributor(new SharePointDistributorSettings { Enabled = true },
            new() { ["SharePointFilePath"] = "https://contoso.sharepoint.example/sites/team/Documents/Reports/2024" });

        await distributor.Distribute(new StreamFactory(), null, null, [File("Sales.pdf", Pdf)], NullLogger.Instance, default);

        Assert.Equal(Pdf, _graph.FindByPath(_site.DriveId, "Reports/2024/Sales.pdf")?.Content);
    }

    [Fact]
    public async Task Sharepoint_as_a_report_source_lists_libraries_and_folders_and_loads_a_workbook()
    {
        using var book = new ClosedXML.Excel.XLWorkbook();
        book.AddWorksheet("Budget").Cell("A1").Value = "Revenue";
        var content = new MemoryStream();
        book.SaveAs(content);
        _graph.AddFile(_site.DriveId, "Reports/Budget.xlsx", content.ToArray());
        var provider = CreateServiceProvider().CreateReportProvider(new SharePointReportProviderSettings { Enabled = true }, NullLogger.Instance);

        var library = Assert.Single(await provider.GetFolders());
        // The top level holds one entry named "Team", the title given to the site in
        // InitializeAsync.
        Assert.Equal("Team", library.Name);
        var reports = Assert.Single(await provider.GetFolders(library));
        Assert.Equal("Reports", reports.Name);
        var file = Assert.Single(await provider.GetFiles(reports));
        var loaded = await provider.LoadWorkbook(new StreamFactory(), file);

        Assert.Equal("Budget.xlsx", loaded.ReportFile.Filename);
        Assert.Equal("Revenue", loaded.Workbook.Worksheets[0].Cells["A1"].StringValue);
    }

    [Fact]
    public async Task Settings_and_steps_without_a_recipient_or_folder_are_refused()
    {
        // Assert.Throws matches the exact type, so these invalid settings must throw a plain
        // Exception, not a subclass.
        Assert.Throws<Exception>(() => new TeamsDistributorSettings { Enabled = true }.CheckThrowValid());
        Assert.Throws<Exception>(() => new SharePointDistributorSettings { Enabled = true }.CheckThrowValid());
        Assert.Throws<Exception>(() => new EmailDistributorSettings { Enabled = true, EmailAuthType = SMTPAuthenticationType.Basic }.CheckThrowValid());

        // With an empty EmailTo, Distribute must fail with this message before anything reaches
        // Graph, even when there are no files.
        using var email = CreateDistributor(new EmailDistributorSettings { EmailAuthType = SMTPAuthenticationType.Graph }, EmailStep(""));
        var error = await Assert.ThrowsAsync<Exception>(() => email.Distribute(new StreamFactory(), null, null, [], NullLogger.Instance, default));
        Assert.Equal("Missing Recipients for email step", error.Message);
        Assert.Empty(_graph.SentMails);
    }
}
