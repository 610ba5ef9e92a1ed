/*
 * Checks that a status issued through OnPremCustomerEventService crosses a real MQTTnet broker on
 * a free loopback port and comes back through the same service's OnStatusUpdate event. The broker
 * starts first, the handler is attached before the service connects, and the result is awaited
 * with a timeout.
 */
using System.Net;
using System.Net.Sockets;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using MQTTnet;
using MQTTnet.Server;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class EventHubTests
{
    [Fact]
    public async Task OnPremCustomerEvents_AStatusIssuedReachesASubscriberThroughTheBroker()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // the broker can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // The web app hosts the broker on its own port plus one.
        var serverOptions = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port).Build();
        using var server = new MqttServerFactory().CreateMqttServer(serverOptions);
        await server.StartAsync();

        using var service = new MqttEventService();
        using var events = new OnPremCustomerEventService(service);
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // the event.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        events.OnStatusUpdate += (workspace, execution, state) =>
            received.TrySetResult($"{workspace}|{execution}|{state.Name}|{state.Progress}");

        // With port 5000 the settings get 4999, whose plus-one leads back to 5000.
        await service.Start("test", new FixedSettings(new CommonSettings { WebAppHost = "127.0.0.1", WebAppPort = port - 1 }));
        var job = new JobInfoConfiguration("c1", "ws1", "Nightly", InvocationMethodEnum.Schedule, "ex1");
        await events.IssueStatus(job, new RemoteJobInfoState { ExecutionId = "ex1", Name = "Nightly", Progress = 40 });

        // If nothing arrives within 15 seconds the delay wins and Assert.Same fails instead of the
        // test hanging.
        var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(15)));
        Assert.Same(received.Task, done);
        Assert.Equal("ws1|ex1|Nightly|40", received.Task.Result);
        await service.Stop();
        await server.StopAsync();
    }
}
