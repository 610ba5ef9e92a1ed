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
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var host = new HttpListener();
        host.Prefixes.Add($"http://127.0.0.1:{port}/api/v1/");
        host.Start();
        var served = Task.Run(async () =>
        {
            var context = await host.GetContextAsync();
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
        Assert.Equal((uint)12354, sample.RestPortNumber);
        Assert.True(sample.RequiresSsl);
        Assert.Equal("::1", sample.IpAddressV6);
        Assert.False(server.AdminServerEntries[1].AcceptingClients);
        await served;

        // Once the host is gone, a refresh marks the server unavailable with no entries.
        host.Stop();
        server.Refresh();
        Assert.False(server.Available);
        Assert.Empty(server.AdminServerEntries);
    }
}
