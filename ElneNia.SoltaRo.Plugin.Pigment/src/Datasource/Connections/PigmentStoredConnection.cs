/*
 * Holds the settings for one Pigment connection and turns them into a live API client. The
 * serialized EncryptedUserName and EncryptedPassword properties hold AesSecurity output, while the
 * JsonIgnore Username and Password properties encrypt on set and decrypt on get. Connect builds a
 * REST connection from the address, the decrypted credentials and an optional token, then wraps it
 * in a PigmentAPI. TestConnection goes through Connect and runs the API's own test.
 */
#region

using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.Utils.Static.Security;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.SaveModel;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;

public class PigmentStoredConnection : BaseDatasourceConnection
{
	public static string kProviderType => "Pigment";

	public override string SerializedName => "PigmentStoredConnection";

	public override string ConnectionTypeName => kProviderType;

	public string Token { get; set; }
	/// <summary>The Pigment address; empty means the public service.</summary>
	public string Address { get; set; }
	public string EncryptedUserName { get; set; }
	public string EncryptedPassword { get; set; }

	[JsonIgnore]
	public string Username
	{
		get
		{
			// A null or empty stored value is returned as it is, so an unset name never reaches
			// Decrypt.
			if (!string.IsNullOrEmpty(EncryptedUserName))
			{
				return AesSecurity.Decrypt(EncryptedUserName);
			}

			return EncryptedUserName;
		}
		set
		{
			// Null or empty input is stored as an empty string rather than encrypted, so the
			// getter later hands back empty.
			EncryptedUserName = string.IsNullOrEmpty(value)
									? string.Empty
									: AesSecurity.Encrypt(value);
		}
	}

	[JsonIgnore]
	public string Password
	{
		get
		{
			if (!string.IsNullOrEmpty(EncryptedPassword))
			{
				return AesSecurity.Decrypt(EncryptedPassword);
			}
			return EncryptedPassword;
		}
		set
		{
			EncryptedPassword = string.IsNullOrEmpty(value)
									? string.Empty
									: AesSecurity.Encrypt(value);
		}
	}

	public override void CheckThrowValid()
	{
	}

	/// <summary>
	/// Only the token decides validity, so a connection with an address and credentials but no
	/// token counts as invalid.
	/// </summary>
	public override bool GetIsValid()
	{
		return !string.IsNullOrEmpty(Token);
	}

	public override string GetShortDescription()
	{
		return "Pigment";
	}

	public override Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
	{
		CheckThrowValid();

		Connect(logger, harLoggingFactory).TestConnection();

		return Task.CompletedTask;
	}

	public IPigmentAPI Connect(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
	{
		CheckThrowValid();

		var connection = new PigmentRestConnection(logger, harLoggingFactory, Address);
		connection.SetCredentials(Username, Password);
		// Credentials are always passed, even when empty, but a token is applied only when one is
		// stored.
		if (!string.IsNullOrEmpty(Token)) connection.SetToken(Token);
		connection.Configuration.AcceptAllCertificates = false;
		connection.Configuration.KeepAlive = true;

		return new PigmentAPI(connection, logger);
	}
}
