// Stand-in for Slack's web API (command line): runs SlackStandIn on loopback with one bot token, prints each
// message posted and writes each file uploaded to a channel to a folder.
// Usage: dotnet run --project stubs/Slack -- --port 8080 --token xoxb-1 --out /tmp/slack-received
using System.Runtime.InteropServices;

namespace Slack;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8080;
        string token = "xoxb-1", folder = Path.Combine(Path.GetTempPath(), "slack-received");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--token") token = args[i + 1];
            if (args[i] == "--out") folder = args[i + 1];
        }
        await using var server = await SlackStandIn.StartAsync(token, port);
        Console.WriteLine($"Slack stand-in listening on {server.BaseAddress} for token {token}; files go to {folder}; Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        for (int printed = 0; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
            foreach (var post in server.Posts.Skip(printed))
            {
                printed++;
                Console.WriteLine($"#{post.Channel}: {post.Text}");
                if (post.FileName == null) continue;
                var path = Path.Combine(folder, post.Channel, post.FileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, post.Content);
                Console.WriteLine($"received {path} ({post.Content.Length} bytes)");
            }
    }
}
