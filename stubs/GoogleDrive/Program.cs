// Stand-in for Google Drive (command line): runs GoogleDriveStandIn on loopback and writes each file it
// receives (created, uploaded or updated) to a folder, under the path of its Drive folders.
// Usage: dotnet run --project stubs/GoogleDrive -- --port 8070 --out /tmp/google-received
using System.Runtime.InteropServices;

namespace GoogleDrive;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8070;
        string folder = Path.Combine(Path.GetTempPath(), "google-received");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--out") folder = args[i + 1];
        }
        await using var server = await GoogleDriveStandIn.StartAsync(port);
        Console.WriteLine($"Google Drive stand-in listening on {server.BaseUrl}; a service account key's token_uri is {server.BaseUrl}token; files go to {folder}; Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        var saved = new Dictionary<string, (byte[], DateTime)>();
        for (; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
        {
            var files = server.Files.ToArray();
            foreach (var file in files.Where(x => x.MimeType != GoogleDriveStandIn.FolderType && saved.GetValueOrDefault(x.Id) != (x.Content, x.Modified)))
            {
                saved[file.Id] = (file.Content, file.Modified);
                var path = file.Name;
                for (var parent = files.FirstOrDefault(x => x.Id == file.Parent); parent != null; parent = files.FirstOrDefault(x => x.Id == parent.Parent))
                    path = Path.Combine(parent.Name, path);
                path = Path.Combine(folder, path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Entries with the same name in the same folder map to one path here and overwrite
                // each other, though Drive lets names repeat within a folder.
                File.WriteAllBytes(path, file.Content);
                Console.WriteLine($"received {path} ({file.Content.Length} bytes, {file.UploadedType}, owner {file.Owner})");
            }
        }
    }
}
