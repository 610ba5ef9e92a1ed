/*
 * Checks AdminServerFactory.GetAdminServer against loopback HTTP hosts built on HttpListener that
 * answer under /api/v1/ with an OData-style JSON list of servers. The first test serves exactly
 * one request, so GetAdminServer must load the entries itself before any Refresh. It then shows
 * that a refresh after the host stops clears them. The second keeps two hosts alive and changes
 * Port on the same configuration object between refreshes, with a MessageHandler set, to show that
 * each refresh follows the current configuration.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElneNia.TM1.REST.AdminHost;

namespace ElneNia.TM1.REST.AdminHost.Tests;

public class AdminServerTests
{
    [Fact]
    public async Task ListsServersFromTheAdminHostAtTheConfiguredAddress()
    {
        // A loopback admin host: answers GET /api/v1/Servers with two servers.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS choose a free port. The probe is stopped at once so
        // HttpListener can take the same port.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var host = new HttpListener();
        host.Prefixes.Add($"http://127.0.0.1:{port}/api/v1/");
        host.Start();
        // Handles a single request. Any path other than /api/v1/Servers gets an empty object,
        // which carries no server list.
        var served = Task.Run(async () =>
        {
            var context = await host.GetContextAsync();
            // The second server omits IPv6Address and most port fields, which checks that missing
            // fields don't stop the list from loading.
            var json = context.Request.Url!.AbsolutePath == "/api/v1/Servers"
                ? "{\"@odata.context\":\"$metadata#Servers\",\"value\":[" +
                  "{\"Name\":\"Planning Sample\",\"IPAddress\":\"127.0.0.1\",\"IPv6Address\":\"::1\",\"PortNumber\":12345,\"ClientMessagePortNumber\":12346,\"HTTPPortNumber\":12354,\"UsingSSL\":true,\"AcceptingClients\":true}," +
                  "{\"Name\":\"SData\",\"IPAddress\":\"127.0.0.1\",\"HTTPPortNumber\":8010,\"UsingSSL\":false,\"AcceptingClients\":false}]}"
                : "{}";
            var body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var configuration = new AdminServerConnectionConfiguration { Address = "127.0.0.1", Port = (uint)port };
        var server = AdminServerFactory.GetAdminServer(configuration);

        Assert.True(server.Available);
        Assert.Equal(new[] { "Planning Sample", "SData" }, server.AdminServerEntries.Select(x => x.Name));
        var sample = server.AdminServerEntries[0];
        // HTTPPortNumber maps to RestPortNumber, UsingSSL to RequiresSsl and IPv6Address to
        // IpAddressV6.
        Assert.Equal((uint)12354, sample.RestPortNumber);
        Assert.True(sample.RequiresSsl);
        Assert.Equal("::1", sample.IpAddressV6);
        Assert.False(server.AdminServerEntries[1].AcceptingClients);
        // Awaited so that a failure inside the request handler surfaces in this test.
        await served;

        // Once the host is gone, a refresh marks the server unavailable with no entries.
        host.Stop();
        server.Refresh();
        Assert.False(server.Available);
        Assert.Empty(server.AdminServerEntries);
    }

    [Fact]
    public void AChangedAddressWithAMessageHandlerStillListsTheServers()
    {
        // Two live hosts, each listing one server named after it, so the listed name tells which
        // address was reached.
        using var first = new ServersHost("First");
        using var second = new ServersHost("Second");
        var configuration = new AdminServerConnectionConfiguration
        {
            Address = "127.0.0.1", Port = (uint)first.Port, MessageHandler = new PassThroughHandler()
        };
        var server = AdminServerFactory.GetAdminServer(configuration);
        server.Refresh();
        Assert.Equal("First", Assert.Single(server.AdminServerEntries).Name);

        // The configuration instance handed to the factory is changed in place. The next Refresh
        // must reach the second host, not stay with the first address.
        configuration.Port = (uint)second.Port;
        server.Refresh();
        Assert.True(server.Available);
        Assert.Equal("Second", Assert.Single(server.AdminServerEntries).Name);
    }

    /// <summary>
    /// Adds no behavior of its own; it only makes the configuration carry a message handler.
    /// </summary>
    private sealed class PassThroughHandler : DelegatingHandler
    {
    }

    /// <summary>A loopback admin host that lists one server under the given name.</summary>
    private sealed class ServersHost : IDisposable
    {
        private readonly HttpListener _host = new();

        public ServersHost(string serverName)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _host.Prefixes.Add($"http://127.0.0.1:{Port}/api/v1/");
            _host.Start();
            Task.Run(async () =>
            {
                // Serves any number of requests until Dispose closes the listener. GetContextAsync
                // then throws, and the catch ends the loop.
                while (_host.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _host.GetContextAsync(); } catch { return; }
                    var body = Encoding.UTF8.GetBytes("{\"value\":[{\"Name\":\"" + serverName + "\",\"IPAddress\":\"127.0.0.1\",\"HTTPPortNumber\":8010}]}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public int Port { get; }

        public void Dispose() => _host.Close();
    }
}
