// Stand-in for the Adaptive XML API (command line): runs AdaptiveStandIn on loopback and prints each call it takes.
// Usage: dotnet run --project stubs/AdaptiveApi -- --port 8020 --model stubs/AdaptiveApi/model.xml
using System.Runtime.InteropServices;

namespace AdaptiveApi;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8020;
        string model = Path.Combine(AppContext.BaseDirectory, "model.xml");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--model") model = args[i + 1];
        }
        await using var server = await AdaptiveStandIn.StartAsync(model, port);
        Console.WriteLine($"Adaptive stand-in listening on {server.BaseAddress} (model {model}); Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        for (int printed = 0; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
            while (printed < server.Calls.Count)
                Console.WriteLine("call " + server.Calls[printed++]);
    }
}
