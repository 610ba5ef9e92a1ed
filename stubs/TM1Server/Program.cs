// Stand-in for a TM1 / Planning Analytics server (command line): runs Tm1StandIn on loopback.
// Usage: dotnet run --project stubs/TM1Server -- --port 8010 --model stubs/TM1Server/model.json
namespace TM1Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8010;
        string model = Path.Combine(AppContext.BaseDirectory, "model.json");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--model") model = args[i + 1];
        }
        await using var server = await Tm1StandIn.StartAsync(model, port);
        Console.WriteLine($"TM1 stand-in listening on {server.BaseAddress} (model {model}); Ctrl+C stops it.");
        await server.WaitForShutdownAsync();
    }
}
