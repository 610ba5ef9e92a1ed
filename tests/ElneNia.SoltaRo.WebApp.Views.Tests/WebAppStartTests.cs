using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// Starts the web app as a user would, with a fresh install folder, and reads its first page.
/// </summary>
public class WebAppStartTests
{
    [Fact]
    public async Task FreshInstallServesTheConfigWizard()
    {
        var install = NewInstall(out var port);
        using var process = StartApp(install);
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string page = "";
            for (var i = 0; i < 60 && !process.HasExited; i++)
            {
                try
                {
                    page = await client.GetStringAsync($"http://127.0.0.1:{port}/");
                    break;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(1000);
                }
            }

            Assert.Contains("wizard-ui", page);
        }
        finally
        {
            process.Kill(true);
        }
    }

    /// <summary>
    /// A fresh install folder whose settings.json sets a free port whose next port, where the app
    /// hosts its MQTT broker, is free too. Both lie below the ephemeral ports (32768 up), so no
    /// outgoing connection of another test takes one before the app binds it.
    /// </summary>
    internal static string NewInstall(out int port)
    {
        while (true)
        {
            port = Random.Shared.Next(20000, 32000);
            try
            {
                foreach (var candidate in new[] { port, port + 1 })
                {
                    var listener = new TcpListener(IPAddress.Any, candidate);
                    listener.Start();
                    listener.Stop();
                }
                break;
            }
            catch (SocketException) { }
        }

        var install = Directory.CreateTempSubdirectory("soltaro").FullName;
        File.WriteAllText(Path.Combine(install, "settings.json"), $"{{\"ListenPortNumber\": {port}}}");
        return install;
    }

    /// <summary>Starts the app as a user would, on the given install folder.</summary>
    internal static Process StartApp(string install)
    {
        var app = typeof(ElneNia.SoltaRo.WebApp.Program).Assembly.Location;
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{app}\" --install={install}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
