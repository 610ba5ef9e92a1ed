// Stand-in for the Anaplan service (command line): runs AnaplanStandIn on loopback and prints each call it takes.
// Usage: dotnet run --project stubs/AnaplanApi -- --port 8030 --model stubs/AnaplanApi/model.json
using System.Runtime.InteropServices;

namespace AnaplanApi;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8030;
        string model = Path.Combine(AppContext.BaseDirectory, "model.json");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--model") model = args[i + 1];
        }
        await using var server = await AnaplanStandIn.StartAsync(model, port);
        Console.WriteLine($"Anaplan stand-in listening on {server.BaseAddress}, login {server.AuthEndpoint} (model {model}); Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        for (; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
            while (server.Calls.TryDequeue(out var call))
                Console.WriteLine("call " + call);
    }
}
