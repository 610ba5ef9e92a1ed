/*
 * Stores an Oracle data source connection whose user name and password are kept in Newtonsoft.Json
 * only in encrypted form, while the plain-text accessors are left out of serialization. Validation
 * needs a host and a user name. Connect also needs a password and builds an OracleAPI from the
 * decrypted values, and TestConnection uses that API to run a test command.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI.Edit;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API;
using ElneNia.Utils.Static.Security;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections;

public class OracleStoredConnection : global::ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.BaseDatasourceConnection
{
    /// <summary>
    /// The same value is returned as ConnectionTypeName.
    /// </summary>
    public static string kProviderType => "Oracle";
    public override string SerializedName => nameof(OracleStoredConnection);
    public override string ConnectionTypeName => kProviderType;

    public string Host { get; set; }
    public string EncryptedUserName { get; set; }
    public string EncryptedPassword { get; set; }

    [JsonIgnore]
    public string Username {
        // Decrypts on every read; a null or empty stored value is returned as it is, without
        // decryption.
        get => string.IsNullOrEmpty(EncryptedUserName) ? EncryptedUserName : AesSecurity.Decrypt(EncryptedUserName);
        // Null or empty input is stored as an empty string instead of encrypted text.
        set => EncryptedUserName = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
    }

    [JsonIgnore]
    public string Password {
        get => string.IsNullOrEmpty(EncryptedPassword) ? EncryptedPassword : AesSecurity.Decrypt(EncryptedPassword);
        set => EncryptedPassword = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
    }

    /// <summary>
    /// The password is not checked here, so a connection can report valid and still fail in
    /// Connect.
    /// </summary>
    public override bool GetIsValid()
    {
        return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Host);
    }

    public override void CheckThrowValid()
    {
        if (string.IsNullOrEmpty(Username)) throw new Exception("A Username is required.");
        if (string.IsNullOrEmpty(Host)) throw new Exception("A Host is required.");
    }

    public IOracleAPI Connect(global::Microsoft.Extensions.Logging.ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        CheckThrowValid();

        if (string.IsNullOrEmpty(Username)) throw new Exception("Missing required Username");
        if (string.IsNullOrEmpty(Password)) throw new Exception("Missing required Password");

        return new global::ElneNia.SoltaRo.Plugin.Oracle.Services.API.OracleAPI(Host, string.Empty, Username, Password, logger, harLoggingFactory);
    }

    public override string GetShortDescription()
    {
        return $"Oracle: {Username}";
    }

    public override Task TestConnection(global::Microsoft.Extensions.Logging.ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        CheckThrowValid();
        // The method is not async, so an exception from validation or the test command reaches the
        // caller directly instead of through the returned task, which is always already completed.
        Connect(logger, harLoggingFactory).RunTestCommand();
        return Task.CompletedTask;
    }
}
