/*
 * Exercises platform services against real resources. It covers the bootstrapper settings read
 * from a fresh temporary install folder, and the support service's zipping and clearing of that
 * folder's Logs directory. It also drives the timer task service from an in-memory configuration
 * and a cancellation token, and points the tenant database service at a loopback port where
 * nothing listens. Each test builds its own services and folders, so no state passes between
 * tests. The timer test depends on a tick callback cancelling the token that Run awaits, and the
 * database test depends on a failed call not blocking the call after it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Services;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Support;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class PlatformTests
{
    [Fact]
    public void BootstrapperSettings_LoadDefaultsThenTheInstallFoldersSettingsJson()
    {
        // An empty install folder: no settings.json exists yet, so the first service sees only
        // built-in defaults.
        var install = TempFolder.Create();

        var defaults = new BootstrapperSettingsService(install);
        Assert.Equal(8400, defaults.Settings.ListenPortNumber);
        Assert.Equal(4, defaults.Settings.MaxRunningJobs);
        // With no RepositoryPath set, the effective repository path falls back to a Repository
        // folder under the install folder.
        Assert.Equal(Path.Combine(install, "Repository"), defaults.GetEffectiveRepositoryPath());

        // The file sets only three keys and leaves out MaxRunningJobs, so the check below expects
        // the default 4 to survive the load rather than be reset.
        File.WriteAllText(Path.Combine(install, "settings.json"), "{ \"ListenPortNumber\": 9100, \"UseSSL\": true, \"RepositoryPath\": \"/srv/repo\" }");
        var loaded = new BootstrapperSettingsService(install);
        Assert.Equal(9100, loaded.Settings.ListenPortNumber);
        Assert.True(loaded.Settings.UseSSL);
        Assert.Equal(4, loaded.Settings.MaxRunningJobs);
        Assert.Equal("/srv/repo", loaded.GetEffectiveRepositoryPath());
    }

    [Fact]
    public void AppLogs_AreZippedAndClearedFromTheInstallsLogsFolder()
    {
        // Where the program writes its log: Logs in the install folder.
        var install = TempFolder.Create();
        Directory.CreateDirectory(Path.Combine(install, "Logs"));
        File.WriteAllText(Path.Combine(install, "Logs", "soltaro-20261214.log"), "started");
        // Only the settings service is real; the test expects zipping and clearing the logs to
        // work with null for the other two arguments.
        var support = new SupportService(null, null, new BootstrapperSettingsService(install));

        using (var zip = new ZipArchive(new MemoryStream(support.GetAppLogsZip())))
            Assert.Equal("started", new StreamReader(Assert.Single(zip.Entries, e => e.Name == "soltaro-20261214.log").Open()).ReadToEnd());
        // Clearing removes the Logs folder itself, not just the files in it.
        support.ClearAppLogs();
        Assert.False(Directory.Exists(Path.Combine(install, "Logs")));
    }

    [Fact]
    public async Task TimerTasks_RunOnTheirInterval_AndTheConfigurationOverridesIt()
    {
        // A Timers:<group>:<name> key overrides the interval that task registers with; the value 0
        // here must leave the Off task with interval 0 and never run it.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Timers:Test:Off"] = "0" })
            .Build();
        var service = new TimerTaskService(configuration, NullLogger<ITimerTaskService>.Instance);
        // Ran twice, the 1 s timer stops the service; a busy machine only makes its ticks later.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var started = System.Diagnostics.Stopwatch.StartNew();
        var ticks = 0;
        var offTicks = 0;
        var twice = TimeSpan.Zero;
        // Interlocked keeps the count exact if ticks run concurrently; the second tick records the
        // elapsed time and cancels the token that ends Run.
        service.RegisterService("Test", "Tick", "counts", 1, () => { if (Interlocked.Increment(ref ticks) == 2) { twice = started.Elapsed; cts.Cancel(); } return Task.CompletedTask; });
        var off = service.RegisterService("Test", "Off", "configured off", 1, () => { offTicks++; return Task.CompletedTask; });

        // Run returns once the token is cancelled, either by the second tick or by the two-minute
        // limit set above.
        await service.Run(cts.Token);

        Assert.Equal(0, off.Interval);
        Assert.Equal(0, offTicks);
        Assert.True(ticks >= 2, $"{ticks} ticks");
        // Each tick waits out its interval: two take at least 2 s.
        Assert.True(twice >= TimeSpan.FromSeconds(1.9), $"two ticks in {twice}");
    }

    [Fact]
    public async Task TenantDatabase_AFailedCustomerUserCreation_LeavesTheServiceFreeForTheNextCall()
    {
        // No database listens on the port: the account lookup of the new user fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding port 0 makes the operating system pick a free port; stopping the listener right
        // away leaves that port with nothing listening, so connections to it fail.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A 3 second Connect Timeout keeps each failed connection attempt short, well inside the
        // 30 second wait below.
        using var context = new ApplicationDbContext($"Server=127.0.0.1,{port};Database=Tenants;User Id=sa;Password=x;Encrypt=False;Connect Timeout=3");
        var service = new ApplicationDataService(context, null);

        await Assert.ThrowsAnyAsync<Exception>(() => service.CreateCustomerUser("c1", "ann@example.com", CustomerUserLicenseTypesEnum.Paid, CustomerUserRoleTypesEnum.Full));

        // The next call gets its own error instead of waiting for ever on the lock.
        var next = service.GetAllRegions();
        // Racing the call against a 30 second delay turns a hang into a failed assertion instead
        // of a stuck test run.
        Assert.Same(next, await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(30))));
        await Assert.ThrowsAnyAsync<Exception>(() => next);
    }
}
