using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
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
        var install = TempFolder.Create();

        var defaults = new BootstrapperSettingsService(install);
        Assert.Equal(8400, defaults.Settings.ListenPortNumber);
        Assert.Equal(4, defaults.Settings.MaxRunningJobs);
        Assert.Equal(Path.Combine(install, "Repository"), defaults.GetEffectiveRepositoryPath());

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
        var support = new SupportService(null, null, new BootstrapperSettingsService(install));

        using (var zip = new ZipArchive(new MemoryStream(support.GetAppLogsZip())))
            Assert.Equal("started", new StreamReader(Assert.Single(zip.Entries, e => e.Name == "soltaro-20261214.log").Open()).ReadToEnd());
        support.ClearAppLogs();
        Assert.False(Directory.Exists(Path.Combine(install, "Logs")));
    }

    [Fact]
    public async Task TimerTasks_RunOnTheirInterval_AndTheConfigurationOverridesIt()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Timers:Test:Off"] = "0" })
            .Build();
        var service = new TimerTaskService(configuration, NullLogger<ITimerTaskService>.Instance);
        var ticks = 0;
        var offTicks = 0;
        service.RegisterService("Test", "Tick", "counts", 1, () => { Interlocked.Increment(ref ticks); return Task.CompletedTask; });
        var off = service.RegisterService("Test", "Off", "configured off", 1, () => { offTicks++; return Task.CompletedTask; });

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4.5));
        await service.Run(cts.Token);

        Assert.Equal(0, off.Interval);
        Assert.Equal(0, offTicks);
        Assert.InRange(ticks, 2, 4);
    }
}
