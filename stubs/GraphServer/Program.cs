// Stand-in for Microsoft Graph (command line): runs GraphStandIn on loopback with one signed-in user and writes
// what it receives (files uploaded to a drive, sent mails, chat messages and invitations) to a folder.
// Usage: dotnet run --project stubs/GraphServer -- --port 8060 --user me@contoso.example --name Me --drive https://contoso-my.sharepoint.example/personal/me/Documents --out /tmp/graph-received
using System.Runtime.InteropServices;

namespace GraphServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8060;
        string user = "me@contoso.example", name = "Me", drive = "https://contoso-my.sharepoint.example/personal/me/Documents";
        string folder = Path.Combine(Path.GetTempPath(), "graph-received");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--user") user = args[i + 1];
            if (args[i] == "--name") name = args[i + 1];
            if (args[i] == "--drive") drive = args[i + 1];
            if (args[i] == "--out") folder = args[i + 1];
        }
        await using var server = await GraphStandIn.StartAsync(new GraphUser("u1", user, name), drive, port);
        Console.WriteLine($"Graph stand-in listening on {server.BaseUrl} as {name} <{user}>, OneDrive {drive}; what it receives goes to {folder}; Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        var saved = new Dictionary<string, byte[]>();
        var written = new Dictionary<string, int>();
        for (; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
        {
            var items = server.Items.ToArray();
            foreach (var item in items.Where(x => !x.IsFolder && saved.GetValueOrDefault(x.Id) != x.Content))
            {
                saved[item.Id] = item.Content;
                var path = item.Name;
                for (var parent = items.FirstOrDefault(x => x.Id == item.ParentId); parent?.ParentId != null; parent = items.FirstOrDefault(x => x.Id == parent.ParentId))
                    path = Path.Combine(parent.Name, path);
                var d = server.Drives.First(x => x.Id == item.DriveId);
                Write(Path.Combine(folder, $"{d.Name} {d.Id}", path), item.Content);
            }
            foreach (var (kind, list) in new[] { ("mail", server.SentMails), ("chat", server.ChatMessages), ("invite", server.Invites) })
                for (int n = written.GetValueOrDefault(kind); n < list.Count; written[kind] = ++n)
                    Write(Path.Combine(folder, $"{kind}-{n + 1}.json"), System.Text.Encoding.UTF8.GetBytes(list[n].ToJsonString()));
        }
    }

    private static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        Console.WriteLine($"received {path} ({content.Length} bytes)");
    }
}
