// Stand-in for an SMTP server (command line), on the SmtpServer package: takes every message on loopback,
// without authentication or TLS, writes it to a folder as an .eml file and prints each session and each
// message's envelope and subject.
// Usage: dotnet run --project stubs/Smtp -- --port 2525 --out /tmp/smtp-received
using System.Buffers;
using System.Net;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Smtp;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 2525;
        string folder = Path.Combine(Path.GetTempPath(), "smtp-received");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--out") folder = args[i + 1];
        }
        Directory.CreateDirectory(folder);
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(folder));
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
        Console.WriteLine($"SMTP stand-in listening on 127.0.0.1:{port}; messages go to {folder}; Ctrl+C stops it.");
        var server = new SmtpServer.SmtpServer(options, services);
        server.SessionCreated += (_, e) => Console.WriteLine($"session from {e.Context.Properties[SmtpServer.Net.EndpointListener.RemoteEndPointKey]}");
        server.SessionCompleted += (_, _) => Console.WriteLine("session closed");
        try { await server.StartAsync(stop.Token); }
        catch (OperationCanceledException) { }
    }

    private class Store(string folder) : MessageStore
    {
        private int _count;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _count)}.eml");
            await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
            var message = MimeMessage.Load(path);
            var to = string.Join(", ", transaction.To.Select(x => x.User + "@" + x.Host));
            Console.WriteLine($"received {path}: from {transaction.From.User}@{transaction.From.Host} to {to}, \"{message.Subject}\" ({message.Attachments.Count()} attachments)");
            // Every message is answered with success and kept only as a file. Nothing is delivered
            // onward, as a real mail server would deliver it.
            return SmtpResponse.Ok;
        }
    }
}
