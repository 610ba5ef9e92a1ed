// Stand-in for SQL Server (command line): runs SqlServerStandIn on loopback over a SQLite file.
// Usage: dotnet run --project stubs/SqlServer -- --port 1433 --database /tmp/journals.db [--user sa --password StandIn#1]
namespace SqlServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 1433;
        string database = "journals.db", user = SqlServerStandIn.DefaultUser, password = SqlServerStandIn.DefaultPassword;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--database") database = args[i + 1];
            if (args[i] == "--user") user = args[i + 1];
            if (args[i] == "--password") password = args[i + 1];
        }
        await using var server = await SqlServerStandIn.StartAsync(Path.GetFullPath(database), port, null, user, password);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (database {Path.GetFullPath(database)}); connection string: {server.ConnectionString}");
        Console.WriteLine("Ctrl+C stops it.");
        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
        await Task.WhenAny(stopped.Task, server.WaitForShutdownAsync());
    }
}
