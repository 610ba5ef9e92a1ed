using ElneNia.TM1.REST.Server;
using TM1Server;

namespace ElneNia.TM1.REST.Server.Tests;

/// <summary>Starts the TM1 stand-in on a free loopback port with its shipped model.</summary>
public sealed class Tm1Fixture : IAsyncLifetime
{
    public Tm1StandIn StandIn { get; private set; }

    public async Task InitializeAsync() =>
        StandIn = await Tm1StandIn.StartAsync(Path.Combine(AppContext.BaseDirectory, "model.json"), 0);

    public async Task DisposeAsync() => await StandIn.DisposeAsync();

    /// <summary>A server of 023 pointed at the stand-in through its connection settings, logged in.</summary>
    public IServer Connect(string user = "admin", string password = "apple", Tm1StandIn standIn = null)
    {
        var configuration = new ServerConnectionConfiguration("Planning", false)
        {
            Address = "127.0.0.1",
            RestPortNumber = (uint)(standIn ?? StandIn).Port,
            BasePath = "/api/v1/"
        };
        var server = ServerFactory.GetServer(configuration);
        var credentials = new ServerCredentials { UserName = user };
        credentials.SetPassword(password);
        server.Connect(credentials);
        return server;
    }
}
