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

    /// <summary>A fresh install folder whose settings.json sets a free loopback port.</summary>
    internal static string NewInstall(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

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
