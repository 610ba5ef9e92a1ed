/*
 * Holds what the e-mail distributor needs to send and to fill in step defaults, and checks that
 * the chosen sign-in type has the values it requires.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;

/// <summary>
/// Mail server, sign-in and limits of the e-mail distributor. The Default* values are the ones a
/// job step starts with; ClientId, TenantId and the secrets are kept only for the upgrade into the
/// shared Graph settings.
/// </summary>
public class EmailDistributorSettings : IDistributorSettings
{
    public string SerializedName => "EmailDistributorSettings";
    public string DistributorID => EmailDistributor.DistributorID;
    public string DistributorName => EmailDistributor.DistributorName;

    public bool Enabled { get; set; }

    public SMTPAuthenticationType EmailAuthType { get; set; } = SMTPAuthenticationType.Basic;
    public string ServerName { get; set; }
    /// <summary>
    /// The port defaults to 25; a value of 0 or less fails both IsConfigured and CheckThrowValid
    /// for Basic.
    /// </summary>
    public int Port { get; set; } = 25;
    public bool UseSSL { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string SendGridApiKey { get; set; }

    public string DefaultFrom { get; set; }
    public string DefaultPriority { get; set; }
    public string DefaultCC { get; set; }
    public string DefaultBCC { get; set; }
    public string DefaultSubject { get; set; }
    public string DefaultMessage { get; set; }

    /// <summary>
    /// In megabytes; 0 means no limit.
    /// </summary>
    public int MaxMessageSize { get; set; }
    public int MessageThrottleCount { get; set; }
    public int MessageThrottleSeconds { get; set; }

    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string Secret { get; set; }
    public string SecretNew { get; set; }

    /// <summary>
    /// Applies the same rules as CheckThrowValid without throwing, with two differences. None and
    /// any unlisted type give false here, while CheckThrowValid throws only for None. Graph always
    /// counts as configured.
    /// </summary>
    public bool IsConfigured => EmailAuthType switch
    {
        SMTPAuthenticationType.SendGrid => !string.IsNullOrEmpty(SendGridApiKey),
        SMTPAuthenticationType.Office365 => !string.IsNullOrEmpty(UserName),
        SMTPAuthenticationType.Graph => true,
        SMTPAuthenticationType.Basic => !string.IsNullOrEmpty(ServerName) && Port > 0,
        _ => false
    };

    /// <summary>
    /// Each check tests a different auth type, so at most one can throw, and Graph passes
    /// unchecked. For example, Basic with ServerName "mail" and Port 0 throws the server-and-port
    /// message.
    /// </summary>
    public void CheckThrowValid()
    {
        if (EmailAuthType == SMTPAuthenticationType.SendGrid && string.IsNullOrEmpty(SendGridApiKey))
            throw new Exception("A SendGrid API Key is required.");
        if (EmailAuthType == SMTPAuthenticationType.Office365 && string.IsNullOrEmpty(UserName))
            throw new Exception("A User Name is required.");
        if (EmailAuthType == SMTPAuthenticationType.None)
            throw new Exception("An Authentication Type is required.");
        if (EmailAuthType == SMTPAuthenticationType.Basic && (string.IsNullOrEmpty(ServerName) || Port <= 0))
            throw new Exception("A Server Name and Port are required.");
    }
}
