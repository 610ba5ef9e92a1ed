/*
 * Counts the Blazor circuits whose client connections are up, adding on connection up and removing
 * on connection down, and logs the count at debug level on each change.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.CircuitManagement;

public class TrackingCircuitHandler : CircuitHandler
{
    private readonly ILogger _logger;

    public TrackingCircuitHandler(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Because this is a set, a repeated up event for one circuit is counted once, and removing an
    /// absent circuit changes nothing.
    /// </summary>
    private HashSet<Circuit> circuits = new();

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        circuits.Add(circuit);
        _logger.LogDebug($"Circuit {circuit.Id} is Up - Circuit count: {ConnectedCircuits}");
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        circuits.Remove(circuit);
        _logger.LogDebug($"Circuit {circuit.Id} is Down - Circuit count: {ConnectedCircuits}");
        return Task.CompletedTask;
    }

    public int ConnectedCircuits => circuits.Count;
}
