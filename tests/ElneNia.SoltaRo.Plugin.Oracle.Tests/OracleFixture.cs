/*
 * Shared setup for the Oracle plugin tests. It starts OracleEpmStandIn from the model.json beside
 * the test assembly, then adds the server's certificate to the current user's trusted root store.
 * At the end it removes the certificate first and disposes the server after. Repository gives the
 * plugin a fixed set of stored connections and throws on any attempt to change them or use
 * metadata.
 */
using System.Security.Cryptography.X509Certificates;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections;
using OracleEpm;

namespace ElneNia.SoltaRo.Plugin.Oracle.Tests;

/// <summary>
/// Starts the Oracle EPM stand-in once and trusts its certificate (the plugin always speaks HTTPS);
/// Connection(...) is the stored connection the host hands the plugin.
/// </summary>
public sealed class OracleFixture : IAsyncLifetime
{
    public OracleEpmStandIn Server { get; private set; }

    public async Task InitializeAsync()
    {
        Server = await OracleEpmStandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Only the certificate's raw bytes are loaded, so the store receives the public
        // certificate without any private key.
        store.Add(X509CertificateLoader.LoadCertificate(Server.Certificate.RawData));
    }

    public async Task DisposeAsync()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // Removes the same certificate that InitializeAsync added, while Server is still alive
            // to supply its bytes.
            store.Remove(X509CertificateLoader.LoadCertificate(Server.Certificate.RawData));
        }
        await Server.DisposeAsync();
    }

    /// <summary>
    /// The default password is one the server accepts; passing any other password lets a test check
    /// a refused sign-in.
    /// </summary>
    public OracleStoredConnection Connection(string password = "secret") =>
        new() { Host = Server.Host, Username = "planner", Password = password, Enabled = true };
}

/// <summary>The host's repository of stored connections, holding the given ones.</summary>
public class Repository(params IDatasourceConnection[] connections) : IDatasourceRepositoryService
{
    public event Action OnConnectionsChanged;
    /// <summary>
    /// Every lookup filters by type only. enabledOnly, name and id are ignored, so GetConnection
    /// and GetConnectionById return the first connection of type T, or null.
    /// </summary>
    public bool HasConnections<T>() where T : IDatasourceConnection => connections.OfType<T>().Any();
    public List<IDatasourceConnection> GetConnections(bool enabledOnly = true) => connections.ToList();
    public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection => connections.OfType<T>().ToList();
    public T GetConnection<T>(string name = null) where T : IDatasourceConnection => connections.OfType<T>().FirstOrDefault();
    public T GetConnectionById<T>(string id) where T : class, IDatasourceConnection => connections.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Writes and metadata calls throw NotSupportedException, so a test fails at once if the plugin
    /// reaches one of them.
    /// </summary>
    public IDatasourceConnection AddConnection(IDatasourceConnection storedConnection) => throw new NotSupportedException();
    public void Remove(string id) => throw new NotSupportedException();
    public void DeleteMetadata(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public void SetMetadata(IDatasourceConnection storedConnection, string name, object data) => throw new NotSupportedException();
    public T GetMetadata<T>(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public string GetMetadataAsText(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    public Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
}
