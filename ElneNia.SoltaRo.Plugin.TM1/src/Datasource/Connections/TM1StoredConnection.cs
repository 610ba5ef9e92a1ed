/*
 * Stores the settings of one TM1 server connection and turns them into a connected, authenticated
 * IServer session. Connect first checks the settings, then builds a server configuration for the
 * chosen hosting type, probes the server, and picks either the distribution or the writeback
 * credentials. GetCredentials turns those values into the form that the server's reported
 * authentication mode needs. Secrets are kept only in encrypted properties, which the plain-text
 * properties decrypt on read and encrypt on write. TestConnection and the object-loading methods
 * all go through Connect, and GetSecurityMode probes a server's mode without logging in.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.TM1.Services;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.DataSources;
using ElneNia.SoltaRo.Plugin.TM1.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using System.ComponentModel.DataAnnotations;
using ElneNia.SoltaRo.Plugin.TM1.Settings;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.Obsolete;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.TM1.REST.Server;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.Utils.Static.Security;
using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.Utils.Static;
using System.Net.Http;
using System.ComponentModel;
using ElneNia.HttpRecorder.Factories;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections
{
    public class TM1StoredConnection : BaseDatasourceConnection
    {
        /// <summary>
        /// Shared label for this provider; ConnectionTypeName returns it, so every instance reports
        /// the same type name.
        /// </summary>
        public static string kProviderType
        {
            get { return "IBM Planning Analytics"; }
        }

        public override string SerializedName => "TM1StoredConnection";
        public override string ConnectionTypeName => kProviderType;
        public string System { get; set; }
        public string Address { get; set; }

        public int Port { get; set; }

        public bool UseSSL { get; set; }
        public bool UseSeparateWritebackCredentials { get; set; }

        /// <summary>
        /// The initializer keeps compression on when stored data has no value for it, and the
        /// attribute states the same default.
        /// </summary>
        [DefaultValue(true)]
        public bool UseCompression { get; set; } = true;

        public bool UseIntegratedLogin { get; set; }

        public string Namespace { get; set; }

        /// <summary>
        /// Holds the ciphertext that gets serialized, and the Username property below reads and
        /// writes it. When blank, it is returned unchanged, so a null stays null on read, while the
        /// setter stores an empty string for null or empty input.
        /// </summary>
        public string EncryptedUserName { get; set; }

        public string EncryptedPassword { get; set; }

        /// <summary>
        /// JsonIgnore keeps the plain-text value out of serialized output, so only
        /// EncryptedUserName is persisted; the same pattern repeats for every secret below.
        /// </summary>
        [JsonIgnore]
        public string Username
        {
            get { return string.IsNullOrEmpty(EncryptedUserName) ? EncryptedUserName : AesSecurity.Decrypt(EncryptedUserName); }
            set { EncryptedUserName = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        [JsonIgnore]
        public string Password
        {
            get { return string.IsNullOrEmpty(EncryptedPassword) ? EncryptedPassword : AesSecurity.Decrypt(EncryptedPassword); }
            set { EncryptedPassword = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        /// <summary>
        /// The writeback fields mirror the distribution set and are read by Connect only when
        /// UseSeparateWritebackCredentials is true and the connection type is not Distribution.
        /// </summary>
        public bool UseIntegratedLoginWriteback { get; set; }

        public string NamespaceWriteback { get; set; }

        public string EncryptedUserNameWriteback { get; set; }

        public string EncryptedPasswordWriteback { get; set; }

        [JsonIgnore]
        public string UsernameWriteback
        {
            get { return string.IsNullOrEmpty(EncryptedUserNameWriteback) ? EncryptedUserNameWriteback : AesSecurity.Decrypt(EncryptedUserNameWriteback); }
            set { EncryptedUserNameWriteback = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        [JsonIgnore]
        public string PasswordWriteback
        {
            get { return string.IsNullOrEmpty(EncryptedPasswordWriteback) ? EncryptedPasswordWriteback : AesSecurity.Decrypt(EncryptedPasswordWriteback); }
            set { EncryptedPasswordWriteback = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        /// <summary>
        /// Selects which branch Connect, CheckThrowValid and GetShortDescription take; new
        /// instances default to a self-hosted server.
        /// </summary>
        public Tm1AuthenticationType AuthenticationType { get; set; } = Tm1AuthenticationType.SelfHosted;

        /// <summary>
        /// DataCenterUrl and TenantId are used only by the two AWSCloud types, where they replace
        /// Address and form part of the base path.
        /// </summary>
        public string DataCenterUrl { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// Not persisted, so every loaded instance starts with the default context that Connect
        /// passes to the server configuration.
        /// </summary>
        [JsonIgnore]
        public string SessionContext { get; set; } = "SoltaRo";

        /// <summary>
        /// The API key is exchanged for a bearer token at TokenEndpoint, using GrantType, and only
        /// for the AWSCloud authentication type.
        /// </summary>
        public string EncryptedApiKey { get; set; }

        [JsonIgnore]
        public string ApiKey
        {
            get { return string.IsNullOrEmpty(EncryptedApiKey) ? EncryptedApiKey : AesSecurity.Decrypt(EncryptedApiKey); }
            set { EncryptedApiKey = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        public string TokenEndpoint { get; set; } = "https://iam.cloud.ibm.com/identity/token";

        public string GrantType { get; set; } = "urn:ibm:params:oauth:grant-type:apikey";

        public string EncryptedApiKeyWriteback { get; set; }

        [JsonIgnore]
        public string ApiKeyWriteback
        {
            get { return string.IsNullOrEmpty(EncryptedApiKeyWriteback) ? EncryptedApiKeyWriteback : AesSecurity.Decrypt(EncryptedApiKeyWriteback); }
            set { EncryptedApiKeyWriteback = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        /// <summary>
        /// Each of these static strings holds its own name as its text.
        /// </summary>
        public static string PACalcMode = "PACalcMode";
        public static string ProportionalWriteback = "ProportionalWriteback";
        public static string EnableCubeMonitoring = "EnableCubeMonitoring";
        public static string EnableApplicationFolders = "EnableApplicationFolders";

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
        }

        public TM1StoredConnection()
        { }

        /// <summary>
        /// Copies the settings of a TM1OnPremStoredConnection into this type as a self-hosted
        /// connection. Username and password go through the encrypting setters, so they are
        /// re-encrypted here.
        /// </summary>
        [Obsolete]
        public TM1StoredConnection(TM1OnPremStoredConnection storedConnection)
        {
            AuthenticationType = Tm1AuthenticationType.SelfHosted;
            Id = storedConnection.Id;
            FriendlyName = storedConnection.FriendlyName;
            Enabled = storedConnection.Enabled;
            Metadata = storedConnection.Metadata;
            Address = storedConnection.Address;
            System = storedConnection.System;
            Port = storedConnection.Port;
            UseSSL = storedConnection.UseSSL;
            UseCompression = storedConnection.UseCompression;
            UseIntegratedLogin = storedConnection.UseIntegratedLogin;
            Namespace = storedConnection.Namespace;
            Username = storedConnection.Username;
            Password = storedConnection.Password;
            UseIntegratedLoginWriteback = storedConnection.UseIntegratedLoginWriteback;
            NamespaceWriteback = storedConnection.NamespaceWriteback;
            UsernameWriteback = storedConnection.UsernameWriteback;
            PasswordWriteback = storedConnection.PasswordWriteback;
            UseSeparateWritebackCredentials = storedConnection.UseSeparateWritebackCredentials;
        }

        /// <summary>
        /// Copies the settings of a TM1CloudStoredConnection as an IBMCloud connection; port, SSL
        /// and integrated-login flags are not copied and keep their defaults.
        /// </summary>
        [Obsolete]
        public TM1StoredConnection(TM1CloudStoredConnection storedConnection)
        {
            AuthenticationType = Tm1AuthenticationType.IBMCloud;
            Id = storedConnection.Id;
            FriendlyName = storedConnection.FriendlyName;
            Enabled = storedConnection.Enabled;
            // Builds a new dictionary from the source metadata instead of sharing the same
            // instance.
            Metadata = storedConnection.Metadata.ToDictionary(x => x.Key, x => x.Value);
            Address = storedConnection.Address;
            System = storedConnection.System;
            UseCompression = storedConnection.UseCompression;
            Namespace = storedConnection.Namespace;
            Username = storedConnection.Username;
            Password = storedConnection.Password;
            NamespaceWriteback = storedConnection.NamespaceWriteback;
            UsernameWriteback = storedConnection.UsernameWriteback;
            PasswordWriteback = storedConnection.PasswordWriteback;
            UseSeparateWritebackCredentials = storedConnection.UseSeparateWritebackCredentials;
        }

        /// <summary>
        /// Builds cube batching settings by passing each setting's name and a default to
        /// GetMetadataProperty, for example CubeBatchSize with 500 and BatchThreadCount with 4.
        /// </summary>
        public CubeValueSettings GetDefaultCubeValueSettings()
        {
            return new CubeValueSettings()
            {
                CubeBatchSize = GetMetadataProperty(nameof(CubeValueSettings.CubeBatchSize), 500),
                MaxDimensionsOnRows = GetMetadataProperty(nameof(CubeValueSettings.MaxDimensionsOnRows), 3),
                MinBatchSize = GetMetadataProperty(nameof(CubeValueSettings.MinBatchSize), 10),
                BatchThreadCount = GetMetadataProperty(nameof(CubeValueSettings.BatchThreadCount), 4),
                MaxCrosstabCells = GetMetadataProperty(nameof(CubeValueSettings.MaxCrosstabCells), 3000),
                CrossTabRowEfficiency = GetMetadataProperty(nameof(CubeValueSettings.CrossTabRowEfficiency), 30),
            };
        }

        /// <summary>
        /// A quick check that needs only Address and System; CheckThrowValid applies the fuller
        /// rules for each authentication type.
        /// </summary>
        public override bool GetIsValid()
        {
            return !string.IsNullOrEmpty(Address) && !string.IsNullOrEmpty(System);
        }

        /// <summary>
        /// Returns a connected server or throws. connectionType chooses the credential set, and a
        /// non-empty impersonateAsUser turns on impersonation for the session.
        /// </summary>
        public IServer Connect(ConnectionTypeEnum connectionType, ILogger logger, ICWHarLoggingFactory appHarLoggingFactory, string impersonateAsUser = null)
        {
            CheckThrowValid();
            IServer server = null;
            // This sets the name on the factory the caller passed in, so the caller's factory
            // keeps "TM1" as its logger name after the call.
            appHarLoggingFactory.LoggerName = "TM1";

            // Self-hosted servers use the configured port and SSL flag and accept any certificate,
            // while the cloud branches use no port and reject invalid certificates.
            if (AuthenticationType == Tm1AuthenticationType.SelfHosted)
            {
                server = ServerFactory.GetServer(new ServerConnectionConfiguration(System)
                {
                    Address = Address,
                    RestPortNumber = (uint)Port,
                    UseCompression = UseCompression,
                    UseSsl = UseSSL,
                    AcceptAllCertificates = true,
                    SessionContext = SessionContext,
                    HarLoggingFactory = appHarLoggingFactory,
                }, logger ?? NullLogger.Instance);
            }
            else if (AuthenticationType == Tm1AuthenticationType.IBMCloud)
            {
                // Spaces are stripped from the system name in the path; for example, System "Sales
                // Plan" gives "/tm1/api/SalesPlan/api/v1/".
                server = ServerFactory.GetServer(new ServerConnectionConfiguration(System, true)
                {
                    Address = Address,
                    BasePath = $"/tm1/api/{System.Replace(" ", string.Empty)}/api/v1/",
                    RestPortNumber = null,
                    UseCompression = UseCompression,
                    AcceptAllCertificates = false,
                    SessionContext = SessionContext,
                    HarLoggingFactory = appHarLoggingFactory,
                }, logger ?? NullLogger.Instance);
            }
            else if (AuthenticationType == Tm1AuthenticationType.AWSCloud)
            {
                // The host comes from DataCenterUrl and the path embeds TenantId and the
                // unmodified System. For example, tenant "t1" and system "Plan" give
                // "/api/t1/v0/tm1/Plan/api/v1/". Compression is always on here.
                server = ServerFactory.GetServer(new ServerConnectionConfiguration(System, true)
                {
                    Address = DataCenterUrl,
                    RestPortNumber = null,
                    BasePath = $"/api/{TenantId}/v0/tm1/{System}/api/v1/",
                    UseCompression = true,
                    AcceptAllCertificates = false,
                    SessionContext = SessionContext,
                    HarLoggingFactory = appHarLoggingFactory,
                }, NullLogger.Instance);
            }
            else if (AuthenticationType == Tm1AuthenticationType.AWSCloudMCSP)
            {
                // Builds the same configuration as the AWSCloud branch. This type differs later,
                // where the user name is replaced.
                server = ServerFactory.GetServer(new ServerConnectionConfiguration(System, true)
                {
                    Address = DataCenterUrl,
                    RestPortNumber = null,
                    BasePath = $"/api/{TenantId}/v0/tm1/{System}/api/v1/",
                    UseCompression = true,
                    AcceptAllCertificates = false,
                    SessionContext = SessionContext,
                    HarLoggingFactory = appHarLoggingFactory,
                }, NullLogger.Instance);
            }
            else
            {
                // Any other authentication value stops before a server is contacted.
                throw new Exception("Unsupported Authentication Type");
            }
            // Both a false Available and any exception thrown while probing it end in the same
            // message, so callers see one failure for an unreachable server or a wrong system
            // name.
            try
            {
                if (!server.Available)
                {
                    throw new Exception("Unable to load system '" + System + "' - Check the system name");
                }
            }
            catch (Exception)
            {
                throw new Exception("Unable to load system '" + System + "' - Check the system name");
            }
            // The server must be reachable and must also report support before any credentials are
            // built.
            if (!server.IsSupported)
            {
                throw new Exception("This TM1 system is either in startup mode or is running a version that is not supported");
            }

            // The server's own reported mode decides how credentials are built; if it reports no
            // options, Native is assumed.
            var authenticationMode = server.AuthenticationOptions?.AuthenticationMode ?? ServerAuthenticationMode.Native;
            // Distribution always uses the main credentials. Any other connection type uses the
            // writeback set only when UseSeparateWritebackCredentials is on. For example,
            // DataCollection with the flag on takes UsernameWriteback, PasswordWriteback,
            // NamespaceWriteback and UseIntegratedLoginWriteback.
            var userToUse = connectionType == ConnectionTypeEnum.Distribution ? Username : (UseSeparateWritebackCredentials ? UsernameWriteback : Username);
            var passwordToUse = connectionType == ConnectionTypeEnum.Distribution ? Password : (UseSeparateWritebackCredentials ? PasswordWriteback : Password);
            var namespaceToUse = connectionType == ConnectionTypeEnum.Distribution ? Namespace : (UseSeparateWritebackCredentials ? NamespaceWriteback : Namespace);
            var integratedLoginToUse = connectionType == ConnectionTypeEnum.Distribution ? UseIntegratedLogin : (UseSeparateWritebackCredentials ? UseIntegratedLoginWriteback : UseIntegratedLogin);

            // These overrides run after the credential choice above, so they apply to both
            // credential sets.
            if(AuthenticationType == Tm1AuthenticationType.IBMCloud)
            {
                integratedLoginToUse = false;
                namespaceToUse = "LDAP";
            }
            else if (AuthenticationType == Tm1AuthenticationType.AWSCloudMCSP)
            {
                // For this type the stored password is sent with the fixed user name "apikey".
                userToUse = "apikey";
            }

            TokenResponseDto token = null;
            // Only AWSCloud fetches a token. If another type meets a server that reports Bearer
            // mode, the token stays null and GetCredentials throws.
            if (AuthenticationType == Tm1AuthenticationType.AWSCloud)
            {
                // Generate bearer token
                var delegatingHandler = appHarLoggingFactory.GetDelegatingHandler();
                // Blocks on the asynchronous token request, so Connect stays synchronous. The HAR
                // logging handler is passed in so the request goes through the same logging.
                token = AsyncHelper.RunSync(async () => token = await BearerTokenFactory.GetBearerToken(TokenEndpoint, ApiKey, delegatingHandler, GrantType));

                if (token?.AccessToken == null)
                {
                    throw new Exception("Unable to retrieve a bearer token using the specified connection settings.");
                }
            }

            // The access token is passed even when null; GetCredentials uses it only in Bearer
            // mode.
            var credentials = GetCredentials(authenticationMode, userToUse, passwordToUse, namespaceToUse, integratedLoginToUse, token?.AccessToken);
            // Impersonation is switched on only for a non-empty user, and the name is copied
            // either way.
            credentials.UseImpersonation = !string.IsNullOrEmpty(impersonateAsUser);
            credentials.ImpersonateAsUser = impersonateAsUser;
            try
            {
                server.Connect(credentials);
            }
            catch (ArgumentException e)
            {
                // Only argument errors from Connect are wrapped with the server name; other
                // exceptions pass through unchanged.
                throw new ArgumentException("Unable to connect to " + server.Name, e);
            }
            return server;
        }

        /// <summary>
        /// Checks run in this order: Bearer needs a token. Native without integrated login needs a
        /// user name. Integrated, or Native with integrated login, gives network credentials. Every
        /// other mode gets a user name and password.
        /// </summary>
        public static IServerCredentials GetCredentials(ServerAuthenticationMode mode, string username, string password, string namespaceValue, bool useIntegratedLogin, string token)
        {
            if (mode == ServerAuthenticationMode.Bearer)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new Exception("A Bearer token is required.");
                }

                var bearerCredentials = new ServerCredentials();
                bearerCredentials.SetBearerToken(token);
                return bearerCredentials;
            }
            else if (mode == ServerAuthenticationMode.Native && !useIntegratedLogin && string.IsNullOrEmpty(username))
            {
                // Reached only in Native mode without integrated login, so integrated logins may
                // leave the user name empty.
                throw new Exception("Username is required.");
            }

            // Integrated mode ignores useIntegratedLogin, while Native uses network credentials
            // only when the flag is set.
            if (mode == ServerAuthenticationMode.Integrated || ((mode == ServerAuthenticationMode.Native) && useIntegratedLogin))
            {
                // An empty user name means the process's current Windows identity is used instead
                // of a stored account.
                if (string.IsNullOrEmpty(username))
                {
                    // We use default network credentials if user name is empty
                    return new ServerCredentials
                    {
                        NetworkCredentials = CredentialCache.DefaultNetworkCredentials
                    };
                }
                else
                {
                    // The namespace value is passed as the domain of the network credential.
                    return new ServerCredentials
                    {
                        NetworkCredentials = new NetworkCredential(username, password, namespaceValue)
                    };
                }
            }
            else
            {
                // Any mode not handled above, including Native without integrated login and Cam,
                // ends here with a user name and password.
                IServerCredentials credentials = new ServerCredentials
                {
                    UserName = username
                };
                credentials.SetPassword(password);

                // In Cam mode a colon is rejected in the user name, password or namespace before
                // the namespace is attached; other modes skip these checks and ignore the
                // namespace.
                if (mode == ServerAuthenticationMode.Cam)
                {
                    if (!string.IsNullOrEmpty(username) && username.Contains(":"))
                    {
                        throw new Exception("Username can not contain a colon when using CAM Security mode");
                    }
                    if (!string.IsNullOrEmpty(password) && password.Contains(":"))
                    {
                        throw new Exception("Password can not contain a colon when using CAM Security mode");
                    }
                    if (!string.IsNullOrEmpty(namespaceValue) && namespaceValue.Contains(":"))
                    {
                        throw new Exception("Namespace can not contain a colon when using CAM Security mode");
                    }
                    credentials.CamNamespace = namespaceValue;
                }
                return credentials;
            }
        }

        /// <summary>
        /// Builds a one-line summary. For example, a self-hosted connection gives "Self Hosted -
        /// Sales on srv:8010 as admin", or "- No Credentials" when no user name is set.
        /// </summary>
        public override string GetShortDescription()
        {
            if (AuthenticationType == Tm1AuthenticationType.SelfHosted)
            {
                var namespaceString = string.IsNullOrEmpty(Username) ? " -  No Credentials" : " as " + Username;
                return $"Self Hosted - {System} on {Address}:{Port}{namespaceString}";
            }
            else if (AuthenticationType == Tm1AuthenticationType.IBMCloud)
            {
                // Keeps only the part before the first dot, so "alpha.beta" is shown as "alpha";
                // an address with no dot is shown in full.
                var shortAddress = Address;
                var firstDotIndex = Address.IndexOf(".", StringComparison.Ordinal);
                if (firstDotIndex >= 0)
                {
                    shortAddress = Address.Substring(0, firstDotIndex);
                }
                return $"IBM Cloud - {System} on {shortAddress} as {Username}";
            }
            // The AWS authentication types fall through to an empty description.
            return "";
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Each credential set connects
        /// and lists cubes, and each failure is wrapped in a message naming the set.
        /// </summary>
        public override Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
        {
            CheckThrowValid();
            // Check distribution credentials
            try
            {
                // Listing cubes makes a request over the new session, so success means the login
                // was accepted.
                var distributionServer = Connect(ConnectionTypeEnum.Distribution, logger, harLoggingFactory);
                distributionServer.GetCubeList(true);
                distributionServer.Disconnect();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to connect using distribution credentials.", e);
            }

            // Check data collection credentials
            try
            {
            // Without separate writeback credentials, this second test logs in with the same main
            // credentials again.
            var dataCollectionServer = Connect(ConnectionTypeEnum.DataCollection, logger, harLoggingFactory);
            dataCollectionServer.GetCubeList(true);
            dataCollectionServer.Disconnect();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to connect using data collection credentials.", e);
            }

            // Reached only when both logins and both cube lists succeeded.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs in with the distribution credentials, creates the cube-polling objects through
        /// NativeRestTM1MetadataWrapper, and then disconnects.
        /// </summary>
        public void LoadCubeMonitorObjects(ILogger logger, ICWHarLoggingFactory appHarLoggingFactory)
        {
            var server = Connect(ConnectionTypeEnum.Distribution, logger, appHarLoggingFactory);
            var serverWrapper = new NativeRestTM1MetadataWrapper(server);
            serverWrapper.CreateSoltaRoCubePollingObjects();
            server.Disconnect();
        }

        /// <summary>
        /// Follows the same connect, create and disconnect sequence as above, but creates the REST
        /// API objects instead.
        /// </summary>
        public void LoadRestApiIntegrationObjects(ILogger logger, ICWHarLoggingFactory appHarLoggingFactory)
        {
            var server = Connect(ConnectionTypeEnum.Distribution, logger, appHarLoggingFactory);
            var serverWrapper = new NativeRestTM1MetadataWrapper(server);
            serverWrapper.CreateSoltaRoRestApiObjects();
            server.Disconnect();
        }

        /// <summary>
        /// Self-hosted connections need a name, address and system, and IBMCloud connections also
        /// need a user name and password. The AWS types are not checked here.
        /// </summary>
        public override void CheckThrowValid()
        {
            if (AuthenticationType == Tm1AuthenticationType.SelfHosted)
            {
                if (string.IsNullOrEmpty(FriendlyName))
                {
                    throw new Exception("A name is required.");
                }
                if (string.IsNullOrEmpty(Address))
                {
                    throw new Exception("An address is required.");
                }
                if (string.IsNullOrEmpty(System))
                {
                    throw new Exception("A system name is required.");
                }
            }
            else if (AuthenticationType == Tm1AuthenticationType.IBMCloud)
            {
                // IBMCloud repeats the self-hosted checks before requiring credentials, so the
                // first missing field decides the message.
                if (string.IsNullOrEmpty(FriendlyName))
                {
                    throw new Exception("A name is required.");
                }
                if (string.IsNullOrEmpty(Address))
                {
                    throw new Exception("An address is required.");
                }
                if (string.IsNullOrEmpty(System))
                {
                    throw new Exception("A system name is required.");
                }
                if (string.IsNullOrEmpty(Username))
                {
                    throw new Exception("A user name is required.");
                }
                if (string.IsNullOrEmpty(Password))
                {
                    throw new Exception("A password is required.");
                }
            }
        }

        /// <summary>
        /// Builds a self-hosted style configuration without credentials or logging in, and only
        /// reads the server's authentication mode. It uses the same availability and support checks
        /// as Connect.
        /// </summary>
        public static ServerAuthenticationMode GetSecurityMode(string system, int port, string address, bool useSSL, bool useCompression, ILogger logger = null)
        {
            var server = ServerFactory.GetServer(new ServerConnectionConfiguration(system)
            {
                RestPortNumber = (uint)port,
                Address = address,
                UseSsl = useSSL,
                UseCompression = useCompression,
                AcceptAllCertificates = true
            }, logger ?? NullLogger.Instance);

            // As in Connect, a probe failure and an unavailable server produce the same message,
            // which here also includes the address.
            try
            {
                if (!server.Available)
                {
                    throw new Exception($"Unable to load system '{system}' at {address} - Check the connection");
                }
            }
            catch (Exception)
            {
                throw new Exception($"Unable to load system '{system}' at {address} - Check the connection");
            }
            if (!server.IsSupported)
            {
                throw new Exception("This TM1 system version is not supported");
            }
            // If the server reports no authentication options, Native is returned, matching
            // Connect's fallback.
            return server.AuthenticationOptions?.AuthenticationMode ?? ServerAuthenticationMode.Native;
        }
    }
}
