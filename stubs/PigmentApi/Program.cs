// Stand-in for the Pigment service (command line): runs PigmentStandIn on loopback and prints each call it takes.
// Usage: dotnet run --project stubs/PigmentApi -- --port 8050 --model stubs/PigmentApi/model.json
using System.Runtime.InteropServices;

namespace PigmentApi;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8050;
        string model = Path.Combine(AppContext.BaseDirectory, "model.json");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--model") model = args[i + 1];
        }
        await using var server = await PigmentStandIn.StartAsync(model, port);
        Console.WriteLine($"Pigment stand-in listening on {server.BaseAddress} (model {model}); Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        for (; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
            while (server.Calls.TryDequeue(out var call))
                Console.WriteLine("call " + call);
    }
}
