/*
 * Describes a stored Anaplan connection whose user name and password are kept only in encrypted
 * form and decrypted on demand through the Username and Password properties. Before
 * CheckThrowValid lets Connect build an API client from the endpoint settings and decrypted
 * credentials, it requires a user name, host and auth endpoint. TestConnection connects and lists
 * workspaces as a probe.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.Utils.Static.Security;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections;

public class AnaplanStoredConnection : BaseDatasourceConnection
{
    public static string kProviderType => "Anaplan";

    public override string SerializedName => nameof(AnaplanStoredConnection);
    public override string ConnectionTypeName => kProviderType;

    public string Endpoint { get; set; } = null!;

    public string Host { get; set; } = null!;

    public string AuthEndpoint { get; set; } = null!;

    /// <summary>
    /// Holds the AesSecurity.Encrypt output of the user name; Username reads and writes through it.
    /// </summary>
    public string EncryptedUserName { get; set; } = null!;

    public string EncryptedPassword { get; set; } = null!;

    [DefaultValue(true)]
    public bool UseCompression { get; set; }

    /// <summary>
    /// Excluded from Newtonsoft serialization, so only EncryptedUserName is persisted.
    /// </summary>
    [JsonIgnore]
    public string Username
    {
        // A null or empty stored value is returned unchanged instead of being decrypted.
        get => !String.IsNullOrEmpty(EncryptedUserName) ? AesSecurity.Decrypt(EncryptedUserName) : EncryptedUserName;

        // Null or empty input is stored as String.Empty, so clearing the name never calls Encrypt.
        set => EncryptedUserName = string.IsNullOrEmpty(value) ? String.Empty : AesSecurity.Encrypt(value);
    }

    /// <summary>
    /// Mirrors Username: only EncryptedPassword is serialized, and empty values bypass encryption
    /// both ways.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => !String.IsNullOrEmpty(EncryptedPassword) ? AesSecurity.Decrypt(EncryptedPassword) : EncryptedPassword;

        set => EncryptedPassword = string.IsNullOrEmpty(value) ? String.Empty : AesSecurity.Encrypt(value);
    }

    public override bool GetIsValid()
    {
        return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
    }

    public override void CheckThrowValid()
    {
        // Checks run in this order, so when several fields are blank the first one decides the
        // message.
        if (string.IsNullOrEmpty(Username))
            throw new Exception("A Username is required.");
        if (string.IsNullOrEmpty(Host))
            throw new Exception("A Host is required.");
        if (string.IsNullOrEmpty(AuthEndpoint))
            throw new Exception("An AuthEndpoint is required.");
    }

    public override string GetShortDescription()
    {
        return "Anaplan: " + Username;
    }

    /// <summary>
    /// Success means GetWorkspaces returned without throwing. The method is not async, so failures
    /// are thrown directly to the caller instead of in a faulted task.
    /// </summary>
    public override Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        CheckThrowValid();

        var connection = Connect(logger, harLoggingFactory);
        var list = connection.GetWorkspaces();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call validates again and builds a new AnaplanConnection with freshly decrypted
    /// credentials.
    /// </summary>
    public IAnaplanAPI Connect(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        CheckThrowValid();

        var conn = new AnaplanConnection(AuthEndpoint, Host, Endpoint, logger, harLoggingFactory);
        conn.SetCredentials(Username, Password);

        return new AnaplanAPI(conn, logger);
    }
}
