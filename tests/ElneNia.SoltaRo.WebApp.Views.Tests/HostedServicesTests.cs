using System.Diagnostics;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The on-prem web app's hosted services, run by the started app on short intervals (the
/// configuration's Timers section), each doing its work without error.
/// </summary>
public class HostedServicesTests
{
    static readonly string[] Timers =
    {
        "OnPremSchedulerHostedService", "OnPremRecycleServiceHostedService", "OnPremAutoBackupHostedService",
        "OnPremLicenseCheckHostedService", "OnPremAuditHistoryRetentionHostedService", "OnPremJobHistoryRetentionHostedService",
        "OnPremCubeMonitorHostedService", "OnPremJobRunnerHostedService",
    };

    [Fact]
    public async Task EachTimerRunsItsWorkWithoutError()
    {
        var install = WebAppStartTests.NewInstall(out _);
        var app = typeof(Program).Assembly.Location;
        var args = $"\"{app}\" --install={install} -logging " + string.Join(" ", Timers.Select(t => $"--Timers:{t}:PollingInterval=1"));
        using var process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Each timer has run twice, however long a busy machine takes to start the app; the
            // deadline only ends the wait for an app that hangs.
            var log = "";
            var deadline = Stopwatch.StartNew();
            while (deadline.Elapsed < TimeSpan.FromMinutes(5) && !process.HasExited && !Timers.All(t => log.Split($"timer task '{t}.PollingInterval'").Length > 2))
            {
                await Task.Delay(1000);
                if (!Directory.Exists(Path.Combine(install, "Logs")))
                    continue;
                log = string.Join("\n", Directory.GetFiles(Path.Combine(install, "Logs")).Select(f =>
                {
                    using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    return reader.ReadToEnd();
                }));
            }

            Assert.All(Timers, t => Assert.Contains($"timer task '{t}.PollingInterval'", log));
            Assert.DoesNotContain("Error calling", log);
            Assert.DoesNotContain("Error processing", log);
        }
        finally
        {
            process.Kill(true);
        }
    }
}
