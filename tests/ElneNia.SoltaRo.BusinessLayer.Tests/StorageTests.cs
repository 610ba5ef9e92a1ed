using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class StorageTests
{
    private class Item
    {
        public string Name { get; set; }
    }

    [Fact]
    public void RepositoryBackup_IsWrittenAsAZip_AndRestoredIntoAnotherRepository()
    {
        var repoPath = TempFolder.Create();
        var storage = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
        storage.SetItem("Segments/ws1/Schedules/s1.json", new Item { Name = "Nightly" });
        storage.SetItem("Segments/ws1/Execution/run.json", new Item { Name = "left out of backups" });

        var backups = new RepositoryBackupService(new RepoPathService(repoPath), NullLogger<IRepositoryBackupService>.Instance);
        var backupFile = backups.BackupRepository();
        Assert.Equal(backupFile, backups.GetLatestBackup());

        var restoredPath = TempFolder.Create();
        using (var zip = new ZipArchive(new MemoryStream(backups.GetBackupFileAsZip(backupFile))))
        {
            storage.Restore(zip, restoredPath);
        }

        var restored = new FileRepositoryStorageService(new RepoPathService(restoredPath), new NullRepositoryCacheService());
        Assert.Equal("Nightly", restored.GetItem<Item>("Segments/ws1/Schedules/s1.json").Name);
        Assert.Equal("Nightly", Assert.Single(restored.GetItems<Item>("Segments/ws1/Schedules")).Name);
        Assert.False(restored.ItemExists("Segments/ws1/Execution/run.json"));
    }
}
