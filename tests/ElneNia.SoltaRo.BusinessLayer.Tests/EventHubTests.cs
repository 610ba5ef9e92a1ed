using System.Net;
using System.Net.Sockets;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using MQTTnet;
using MQTTnet.Server;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class EventHubTests
{
    [Fact]
    public async Task MqttEventService_IssuedMessageComesBackThroughTheBroker()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // The web app hosts the broker on its own port plus one.
        var serverOptions = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build();
        using var server = new MqttServerFactory().CreateMqttServer(serverOptions);
        await server.StartAsync();

        using var service = new MqttEventService();
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.OnMessageReceived += (filter, type, workspace, execution, text) =>
            received.TrySetResult($"{type}|{workspace}|{execution}|{text}");

        await service.Start("test", new FixedSettings(new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port - 1 }));
        await service.IssueMessage("", "status", "ws1", "ex1", "running");

        var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(15)));
        Assert.Same(received.Task, done);
        Assert.Equal("status|ws1|ex1|running", received.Task.Result);
        await service.Stop();
        await server.StopAsync();
    }
}
