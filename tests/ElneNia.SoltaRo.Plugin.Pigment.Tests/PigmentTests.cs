/*
 * Checks the plugin's stored connection and REST client against the server that PigmentFixture
 * runs. A connection is built from the fixture's base address, and TestConnection must pass with
 * the accepted token and throw with any other. The connected API and a raw PigmentRestConnection
 * must then list the applications, dimensions, elements, metrics, tables, views and scenarios that
 * the fixture serves, by their friendly names.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.Plugin.Pigment.Tests;

public class PigmentTests(PigmentFixture fx) : IClassFixture<PigmentFixture>
{
    /// <summary>
    /// Each test builds its own stored connection. The default token is the one the fixture
    /// accepts, so passing any other value gives a connection whose test has to throw.
    /// </summary>
    private PigmentStoredConnection Connection(string token = "api-token-1") =>
        new() { Address = fx.Server.BaseAddress.ToString(), Token = token, Enabled = true };

    [Fact]
    public async Task Connection_tests_good_and_fails_with_wrong_credentials()
    {
        // The first call must complete without throwing; the second, with the token "wrong", must
        // throw an exception of any type.
        await Connection().TestConnection(NullLogger.Instance, new NullHarLoggingFactory());
        await Assert.ThrowsAnyAsync<Exception>(async () => await Connection("wrong").TestConnection(NullLogger.Instance, new NullHarLoggingFactory()));
    }

    [Fact]
    public async Task Workspaces_applications_and_their_blocks_are_listed()
    {
        var api = Connection().Connect(NullLogger.Instance, new NullHarLoggingFactory());
        Assert.Equal(["Sales Plan"], api.GetWorkspace().Applications.Select(x => x.FriendlyName));
        Assert.Equal(["country", "month"], api.GetDimensions());
        Assert.Equal(["France", "Germany"], api.GetElements("country"));

        // The per-application lists take an application id and are read straight from
        // PigmentRestConnection. SetToken gives it the accepted token before the first call, and
        // the using disposes it at the end of the test.
        using var connection = new PigmentRestConnection(NullLogger.Instance, new NullHarLoggingFactory(), fx.Server.BaseAddress.ToString());
        connection.SetToken("api-token-1");
        Assert.Equal(["Revenue"], (await connection.GetApplicationMetrics("app-1")).Select(x => x.FriendlyName));
        Assert.Equal(["Revenue table"], (await connection.GetApplicationTables("app-1")).Select(x => x.FriendlyName));
        Assert.Equal(["Revenue by country"], (await connection.GetApplicationViews("app-1")).Select(x => x.FriendlyName));
        Assert.Equal(["Actuals", "Budget"], (await connection.GetApplicationScenarios("app-1")).Select(x => x.Name));
        Assert.True((await connection.GetApplicationScenarioSettings("app-1")).IsEnabled);
    }
}
