// Stand-in for the Oracle EPM service (command line): runs OracleEpmStandIn on loopback and prints each call it takes.
// Its self-signed certificate is added to this user's root store while it runs, so an app run by the same user trusts it.
// Usage: dotnet run --project stubs/OracleEpm -- --port 8040 --model stubs/OracleEpm/model.json
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace OracleEpm;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 8040;
        string model = Path.Combine(AppContext.BaseDirectory, "model.json");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--model") model = args[i + 1];
        }
        await using var server = await OracleEpmStandIn.StartAsync(model, port);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var certificate = X509CertificateLoader.LoadCertificate(server.Certificate.RawData);
        store.Add(certificate);
        Console.WriteLine($"Oracle EPM stand-in listening on https://{server.Host}/ (model {model}); Ctrl+C stops it.");
        Console.WriteLine($"Its certificate {certificate.Thumbprint} is trusted in this user's root store until then.");
        var stop = new TaskCompletionSource();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        for (; !stop.Task.IsCompleted; await Task.WhenAny(stop.Task, Task.Delay(500)))
            while (server.Calls.TryDequeue(out var call))
                Console.WriteLine("call " + call);
        store.Remove(certificate);
    }
}
