namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;

/// <summary>
/// One message to send: TO is a list, CC and BCC are ';'-separated, Priority is "Low", "High" or
/// anything else for normal. Image keys found in Message become inline images.
/// </summary>
public class EmailDetails
{
    public List<string> TO { get; set; } = new();
    public string CC { get; set; }
    public string BCC { get; set; }
    public string From { get; set; }
    public string Subject { get; set; }
    public string Message { get; set; }
    public string Priority { get; set; }
    public Dictionary<string, Stream> ImageStreams { get; set; }
    public List<EmailFile> Files { get; set; }

    public bool HasRecipients()
    {
        return (TO?.Any(x => !string.IsNullOrWhiteSpace(x)) ?? false)
               || !string.IsNullOrWhiteSpace(CC?.Replace(";", ""))
               || !string.IsNullOrWhiteSpace(BCC?.Replace(";", ""));
    }
}
