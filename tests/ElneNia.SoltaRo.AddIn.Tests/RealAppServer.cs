// Test helper: the built web app (021) and the TM1 stand-in, started as processes on free loopback
// ports, on an install copied from install/ (a native user, a TM1 connection and a journal cube,
// as the app's own services write them).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElneNia.SoltaRo.AddIn.Tests
{
    internal sealed class RealAppServer : IDisposable
    {
        public const string User = "ann@example.com", Password = "Corr3ct-horse!";
        private readonly List<Process> _processes = new List<Process>();

        public RealAppServer()
        {
            // The test runs from tests/<project>/bin/<configuration>/net48; the programs are built beside it.
            var here = Path.GetDirectoryName(new Uri(typeof(RealAppServer).Assembly.CodeBase).LocalPath); // not the shadow copy
            var configuration = Path.GetFileName(Path.GetDirectoryName(here));
            var root = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", ".."));
            var install = Path.Combine(Path.GetTempPath(), "soltaro-addin-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(here, "install"), "*", SearchOption.AllDirectories))
            {
                var target = install + file.Substring(Path.Combine(here, "install").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            var tm1Port = FreePort();
            Port = FreePortPair();
            File.WriteAllText(Path.Combine(install, "settings.json"), "{\"ListenPortNumber\": " + Port + "}");
            var connection = Path.Combine(install, "Repository", "Segments", "Default", "Datasources", "pa", "connection.json");
            File.WriteAllText(connection, File.ReadAllText(connection).Replace("\"Port\": 0", "\"Port\": " + tm1Port));

            Start(Path.Combine(root, "stubs", "TM1Server", "bin", configuration, "net10.0", "TM1Server.dll"),
                $"--port {tm1Port} --model \"{Path.Combine(install, "model.json")}\"");
            var app = Start(Path.Combine(root, "ElneNia.SoltaRo.WebApp", "bin", configuration, "net10.0", "ElneNia.SoltaRo.WebApp.dll"),
                $"--install=\"{install}\"");
            for (var i = 0; i < 90 && !app.HasExited; i++)
            {
                try
                {
                    new WebClient().DownloadString($"http://127.0.0.1:{Port}/soltaro/security/ping");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        public int Port { get; }

        private Process Start(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
            return process;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The app's port, whose next port (the app's MQTT broker) is free too. Both lie below the
        // ephemeral ports (32768 up), so no outgoing connection takes one before the app binds it.
        private static int FreePortPair()
        {
            var random = new Random();
            while (true)
            {
                var port = random.Next(20000, 32000);
                try
                {
                    foreach (var candidate in new[] { port, port + 1 })
                    {
                        var listener = new TcpListener(IPAddress.Any, candidate);
                        listener.Start();
                        listener.Stop();
                    }
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                if (!process.HasExited) process.Kill();
            }
        }
    }
}
