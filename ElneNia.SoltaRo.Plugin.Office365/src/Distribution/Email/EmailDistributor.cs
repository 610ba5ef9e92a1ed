/*
 * Turns one job step into an e-mail. SetJobStepInfo reads the step's fields, ExecuteTokenizer
 * resolves tokens in them, and Distribute builds an EmailDetails with the outputs as attachments,
 * then either sends it through the e-mail service or queues it. Queued messages live in
 * _deferredEmails. Combine moves another distributor's queued attachments into this one's first
 * queued message and empties the other queue, and SendDeferredEmails sends whatever remains.
 * GetDistributionDetails and LoadFromDistributionDetails save and restore the resolved fields
 * under their own keys, so a distributor can be rebuilt without the step's storage bag.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;

/// <summary>
/// Sends a job step's outputs by e-mail. The step's fields (EmailTo, EmailCC, ...) are read from
/// its storage bag; with combining on, Distribute only keeps the message, Combine merges the
/// files of other steps sent to the same recipients under the same combine key, and
/// SendDeferredEmails sends them.
/// </summary>
public class EmailDistributor : IDistributor, IEmailDistributor
{
    public static string DistributorID => "email";
    public static string DistributorName => "Email";
    public string ID => DistributorID;
    public string Name => DistributorName;

    private readonly EmailDistributorSettings _settings;
    private readonly IOffice365ServiceFactory _office365ServiceFactory;
    private readonly IEmailService _emailService;
    /// <summary>
    /// Only Distribute fills this queue. Combine empties it on the absorbed distributor, and
    /// SendDeferredEmails empties it as it sends.
    /// </summary>
    private readonly List<EmailDetails> _deferredEmails = new();

    public string To { get; set; }
    public string CC { get; set; }
    public string BCC { get; set; }
    public string From { get; set; }
    public string Subject { get; set; }
    public string Message { get; set; }
    public string Priority { get; set; }
    public string CombineKey { get; set; }
    public bool AttachFiles { get; set; } = true;
    public bool CombineEmails { get; set; }
    public Dictionary<string, Stream> ImageStreams { get; set; }

    public string SourceJobName { get; set; }
    public string CombinedOnJobName { get; set; }
    public string SourceJobUniqueName { get; set; }
    /// <summary>
    /// Combine requires this on both sides, so both distributors must already have run Distribute
    /// with combining on.
    /// </summary>
    public bool HasDeferredEmails => _deferredEmails.Count > 0;

    public EmailDistributor(EmailDistributorSettings settings, IOffice365ServiceFactory office365ServiceFactory, IEmailService emailService = null)
    {
        _settings = settings;
        _office365ServiceFactory = office365ServiceFactory;
        // Without an injected service a new EmailService is used.
        _emailService = emailService ?? new EmailService();
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        // To is the only address field with no settings default, so a step without EmailTo starts
        // with no recipients.
        To = distributorMetadata.GetProperty("EmailTo", "");
        CC = distributorMetadata.GetProperty("EmailCC", _settings.DefaultCC ?? "");
        BCC = distributorMetadata.GetProperty("EmailBCC", _settings.DefaultBCC ?? "");
        From = distributorMetadata.GetProperty("EmailFrom", _settings.DefaultFrom ?? "");
        Subject = distributorMetadata.GetProperty("EmailSubject", _settings.DefaultSubject ?? "");
        Message = distributorMetadata.GetProperty("EmailMessage", _settings.DefaultMessage ?? "");
        Priority = distributorMetadata.GetProperty("EmailPriority", _settings.DefaultPriority ?? "");
        CombineKey = distributorMetadata.GetProperty("CombineKey", "");
        // A missing value attaches; only the text "False" turns attachments off, as the editor writes it.
        AttachFiles = distributorMetadata.GetProperty("AttachFiles", "") != false.ToString();
        // TryParse accepts only true or false, in any letter case. A missing value or anything
        // else, such as "yes", leaves combine false.
        bool.TryParse(distributorMetadata.GetProperty("AllowCombineFiles", ""), out var combine);
        CombineEmails = combine;
    }

    /// <summary>
    /// This must run after SetJobStepInfo or LoadFromDistributionDetails, because it overwrites the
    /// loaded values. Priority and AttachFiles keep the values as read.
    /// </summary>
    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        To = replacer.TokenizeText(To);
        CC = replacer.TokenizeText(CC);
        BCC = replacer.TokenizeText(BCC);
        From = replacer.TokenizeText(From);
        Subject = replacer.TokenizeText(Subject);
        CombineKey = replacer.TokenizeText(CombineKey);
        // Text tokens are replaced first and image tokens in the result second. The streams
        // reported by TokenizeImages replace any earlier ImageStreams.
        Message = replacer.TokenizeImages(replacer.TokenizeText(Message), out var usedStreams);
        ImageStreams = usedStreams;
    }

    public DistributionDetails GetDistributionDetails()
    {
        // These keys differ from the step's bag (TO, not EmailTo; CombineEmails, not
        // AllowCombineFiles) and must match LoadFromDistributionDetails exactly.
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>
            {
                { "TO", To }, { "CC", CC }, { "BCC", BCC }, { "From", From }, { "Subject", Subject },
                { "Message", Message }, { "Priority", Priority }, { "CombineKey", CombineKey },
                { "AttachFiles", AttachFiles.ToString() }, { "CombineEmails", CombineEmails.ToString() },
            },
            ImageStreams = ImageStreams
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        var fields = details.DistributorFields;
        // A missing key falls back to an empty string, not to the settings defaults that
        // SetJobStepInfo uses.
        To = fields.GetValueOrDefault("TO", "");
        CC = fields.GetValueOrDefault("CC", "");
        BCC = fields.GetValueOrDefault("BCC", "");
        From = fields.GetValueOrDefault("From", "");
        Subject = fields.GetValueOrDefault("Subject", "");
        Message = fields.GetValueOrDefault("Message", "");
        Priority = fields.GetValueOrDefault("Priority", "");
        CombineKey = fields.GetValueOrDefault("CombineKey", "");
        AttachFiles = fields.GetValueOrDefault("AttachFiles", "") != false.ToString();
        // A missing or unparsable value gives false; "True", as bool.ToString writes it, gives
        // true.
        CombineEmails = bool.TryParse(fields.GetValueOrDefault("CombineEmails", ""), out var combine) && combine;
        ImageStreams = details.ImageStreams;
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files,
        ILogger logger, CancellationToken cancellationToken)
    {
        // Splitting happens after tokenizing, so a token that expands to "a@x;b@x" yields two
        // recipients. For "a@x; ;b@x;" the blank parts are dropped and the rest trimmed to a@x and
        // b@x, while CC and BCC go on as single strings.
        var details = new EmailDetails
        {
            // TO is ';'-separated in the step; the service splits commas itself.
            TO = (To ?? "").Split(';').Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList(),
            CC = CC,
            BCC = BCC,
            From = From,
            Subject = Subject,
            Message = Message,
            Priority = Priority,
            ImageStreams = ImageStreams,
            Files = new List<EmailFile>()
        };

        if (AttachFiles)
        {
            // A null files list counts as empty, so the message still goes out without
            // attachments.
            foreach (var file in files ?? new List<ISendFile>())
            {
                var emailFile = new EmailFile(streamFactory, tempFolder) { OutputFileName = file.OutputFileName };
                // The stream is rewound because it may have been read before, which means it must
                // be seekable.
                file.SourceStream.Position = 0;
                emailFile.SetFileStream(file.SourceStream);
                details.Files.Add(emailFile);
            }
        }

        // With AttachFiles off, the list is empty and the sum is 0, so only messages with
        // attachments can fail this check. A MaxMessageSize of 0 or less skips the check.
        if (_settings.MaxMessageSize > 0 && details.Files.Sum(x => x.FileSize) > _settings.MaxMessageSize)
        {
            throw new Exception($"Email attachments exceed the maximum message size of {_settings.MaxMessageSize} mb.");
        }

        if (CombineEmails)
        {
            // Kept on disk until SendDeferredEmails, so many combined jobs do not hold all outputs in memory.
            details.Files.ForEach(x => x.SendStreamToTempStorage());
            // The message is queued, not sent. Nothing leaves until SendDeferredEmails, so a
            // sending failure is raised there instead of here.
            _deferredEmails.Add(details);
            return;
        }

        await _emailService.SendEmail(_settings, details, logger, streamFactory, _office365ServiceFactory, cancellationToken);
    }

    /// <summary>
    /// Merges only when both sides combine, both hold queued messages, and both have equal To, CC,
    /// BCC, Subject and CombineKey after tokenizing. The comparison is exact, so "a@x" and "A@x"
    /// differ. The other step's From, Message and Priority are not compared, and only its
    /// attachments survive.
    /// </summary>
    public bool Combine(IEmailDistributor otherDistributor)
    {
        if (otherDistributor is not EmailDistributor other || ReferenceEquals(other, this) || !CombineEmails || !other.CombineEmails
            || To != other.To || CC != other.CC || BCC != other.BCC || Subject != other.Subject || CombineKey != other.CombineKey
            || !HasDeferredEmails || !other.HasDeferredEmails)
        {
            return false;
        }

        // Every file goes into this distributor's first queued message; any other queued messages
        // here stay separate.
        var target = _deferredEmails[0];
        foreach (var email in other._deferredEmails)
        {
            target.Files.AddRange(email.Files);
        }
        // Once the other queue is empty, its SendDeferredEmails sends nothing and its
        // HasDeferredEmails turns false, so it cannot take part in another merge.
        other._deferredEmails.Clear();
        other.CombinedOnJobName = SourceJobName;
        return true;
    }

    public async Task SendDeferredEmails(ILogger logger, StreamFactory streamFactory, CancellationToken cancellationToken)
    {
        // The loop runs over a copy because messages are removed from the queue inside it. A
        // message is removed only after its send returns, so if one throws, it and every later
        // message stay queued.
        foreach (var email in _deferredEmails.ToList())
        {
            await _emailService.SendEmail(_settings, email, logger, streamFactory, _office365ServiceFactory, cancellationToken);
            _deferredEmails.Remove(email);
        }
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    /// <summary>
    /// Returns the validation message prefixed with "Email: ", or an empty string when the settings
    /// pass.
    /// </summary>
    public Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null)
    {
        try
        {
            _settings.CheckThrowValid();
        }
        catch (Exception ex)
        {
            return Task.FromResult("Email: " + ex.Message);
        }

        return Task.FromResult(string.Empty);
    }

    public async Task Test()
    {
        _settings.CheckThrowValid();
        // Only Basic opens a connection; every other auth type is checked by CheckThrowValid
        // alone.
        if (_settings.EmailAuthType == SMTPAuthenticationType.Basic)
        {
            using var client = new Utils.SmtpClientIgnoreBadRecipients();
            // UseSSL selects StartTls; otherwise MailKit's Auto option chooses. The client
            // connects and disconnects without signing in, so UserName and Password are not
            // tested.
            await client.ConnectAsync(_settings.ServerName, _settings.Port,
                _settings.UseSSL ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.Auto);
            await client.DisconnectAsync(true);
        }
    }

    public void Dispose()
    {
    }
}
