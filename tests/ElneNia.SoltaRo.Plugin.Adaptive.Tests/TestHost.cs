/*
 * Builds the Adaptive plugin's service provider the way the host does, against a server started on
 * a private copy of model.xml. StartAsync first copies the model and starts AdaptiveStandIn on it.
 * It then stores one connection whose ApiAddress metadata points at that server and registers an
 * in-memory Repository, a settings service and a null HAR logging factory. Finally it hands those
 * services to AdaptiveFactoryProvider. Fake<T> supplies interfaces by answering named members from
 * delegates. DisposeAsync stops only the server.
 */
using System.Reflection;
using AdaptiveApi;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Tests;

/// <summary>
/// The host's part for the plugin: the stand-in server, one stored connection to it, the stored
/// metadata files, and the service provider as the host creates it from the plugin's factory.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public AdaptiveStandIn Server { get; private set; }
    public AdaptiveStoredConnection Connection { get; private set; }
    public Repository Connections { get; } = new();
    public AdaptiveServiceProvider Provider { get; private set; }

    public static async Task<TestHost> StartAsync(string password = "secret")
    {
        // A GUID-named copy gives each host its own model file. DisposeAsync does not delete it.
        var model = Path.Combine(Path.GetTempPath(), $"adaptive-model-{Guid.NewGuid():N}.xml");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "model.xml"), model);
        var host = new TestHost { Server = await AdaptiveStandIn.StartAsync(model) };
        // The password is the caller's choice, so a test can start a host with a wrong one.
        host.Connection = new AdaptiveStoredConnection { Id = "1", FriendlyName = "Adaptive", Enabled = true, Username = "planner@example.com", Password = password };
        host.Connection.SetMetadataProperty("ApiAddress", host.Server.BaseAddress.ToString());
        host.Connections.Connection = host.Connection;
        // GetSettings answers with a second Fake whose MaxThreads getter returns 1. The property
        // is matched by its accessor name "get_MaxThreads" because the proxy sees the getter
        // method.
        var services = new ServiceCollection()
            .AddSingleton<IDatasourceRepositoryService>(host.Connections)
            .AddSingleton(Fake<ISettingsRepositoryService>.Create(("GetSettings", _ => Fake<ICommonSettings>.Create(("get_MaxThreads", _ => 1)))))
            .AddSingleton<ICWHarLoggingFactory>(NullHarLoggingFactory.Instance)
            .BuildServiceProvider();
        // The cast throws if the factory returns any other provider type.
        host.Provider = (AdaptiveServiceProvider)new AdaptiveFactoryProvider().CreateServiceProvider(services, NullLogger.Instance);
        return host;
    }

    /// <summary>The plugin host as parameters see it: it hands out this plugin's provider.</summary>
    public IPluginServiceProviderHostRw PluginHost => Fake<IPluginServiceProviderHostRw>.Create(("GetPluginServiceProvider", _ => Provider));

    public async ValueTask DisposeAsync() => await Server.DisposeAsync();

    /// <summary>Stored connections and their metadata files, kept as JSON like the host's store.</summary>
    public class Repository : IDatasourceRepositoryService
    {
        /// <summary>
        /// A single slot: AddConnection overwrites it, and Remove clears it whatever id is given.
        /// </summary>
        public IDatasourceConnection Connection;
        public Dictionary<string, string> Files { get; } = new();
        public event Action OnConnectionsChanged;
        public bool HasConnections<T>() where T : IDatasourceConnection => Connection is T;
        /// <summary>
        /// enabledOnly is ignored, and after Remove the list holds one null entry.
        /// </summary>
        public List<IDatasourceConnection> GetConnections(bool enabledOnly = true) => [Connection];
        public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection => Connection is T t ? [t] : [];
        public IDatasourceConnection AddConnection(IDatasourceConnection storedConnection) => Connection = storedConnection;
        public void Remove(string id) => Connection = null;
        public T GetConnectionById<T>(string id) where T : class, IDatasourceConnection => Connection as T;
        public T GetConnection<T>(string name = null) where T : IDatasourceConnection => Connection is T t ? t : default;
        public void DeleteMetadata(IDatasourceConnection storedConnection, string name) => Files.Remove(name);
        /// <summary>
        /// Metadata goes through JSON in both directions, so GetMetadata returns a new object, not
        /// the one passed to SetMetadata. Entries are keyed by name only; the connection argument
        /// is not used.
        /// </summary>
        public void SetMetadata(IDatasourceConnection storedConnection, string name, object data) => Files[name] = JsonConvert.SerializeObject(data);
        public T GetMetadata<T>(IDatasourceConnection storedConnection, string name) => Files.TryGetValue(name, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;
        public string GetMetadataAsText(IDatasourceConnection storedConnection, string name) => Files.GetValueOrDefault(name);
        public Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name) => throw new NotSupportedException();
    }
}

/// <summary>An interface whose named members answer as given; the others give their default.</summary>
public class Fake<T> : DispatchProxy
{
    /// <summary>
    /// Keyed by method name alone, so overloads share one answer.
    /// </summary>
    private Dictionary<string, Func<object[], object>> _members = new();

    public static T Create(params (string Name, Func<object[], object> Answer)[] members)
    {
        // DispatchProxy.Create needs T to be an interface. The cast through object reaches the
        // proxy instance so its answers can be set.
        var proxy = DispatchProxy.Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._members = members.ToDictionary(x => x.Name, x => x.Answer);
        return proxy;
    }

    /// <summary>
    /// Unanswered members get a default value. For example, a bool method returns false, an int
    /// returns 0, and reference types and void return null.
    /// </summary>
    protected override object Invoke(MethodInfo targetMethod, object[] args) =>
        _members.TryGetValue(targetMethod.Name, out var answer) ? answer(args)
            : targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
}
