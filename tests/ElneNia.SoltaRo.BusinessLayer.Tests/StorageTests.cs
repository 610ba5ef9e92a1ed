/*
 * Runs the repository services on FileRepositoryStorageService over fresh temporary folders, with
 * null audit, cache and event services, and checks what ends up stored. It covers schedules,
 * backup and restore, job history retention, exports, job tree naming and moves, upgrades from
 * older item paths, and items whose text is cut short. The Workspace locator pins every
 * workspace-scoped service to ws1, so the paths under Segments/ws1 are the ones those services
 * read and write. JobDatabase pairs a JobDatabaseServiceRw with the repository it writes through,
 * so a test can drive tree operations and then read the stored jobs and navigation directly.
 */
using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class StorageTests
{
    /// <summary>
    /// Minimal payload for SetItem and GetItem, just enough to check by name that an item
    /// round-trips.
    /// </summary>
    private class Item
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Gives every service that scopes its paths by workspace the id ws1.
    /// </summary>
    private class Workspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    [Fact]
    public void FileRepository_StoresListsReadsAndDeletesSchedules()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var schedules = new ScheduleRepositoryService(new Workspace(), storage, new NullAuditService());

        var nightly = new ScheduledItem { Name = "Nightly", Frequency = "0 2 * * *", ItemList = new List<string> { "job1" } };
        schedules.AddUpdateSchedule(nightly);
        schedules.AddUpdateSchedule(new ScheduledItem { Name = "Weekly", Frequency = "0 8 * * 1" });
        schedules.SetSchedulerSettings(new SchedulerSettings { Enabled = false });

        // AddUpdateSchedule gives the passed object an Id, so the same instance is used for the
        // later lookup and delete.
        Assert.False(string.IsNullOrEmpty(nightly.Id));
        Assert.Equal(new[] { "Nightly", "Weekly" }, schedules.GetSchedules().Select(x => x.Name).OrderBy(x => x));
        var read = schedules.GetSchedule(nightly.Id);
        Assert.Equal("0 2 * * *", read.Frequency);
        Assert.Equal("job1", Assert.Single(read.ItemList));
        Assert.False(schedules.GetSchedulerSettings().Enabled);

        schedules.DeleteSchedule(nightly.Id);
        Assert.Equal("Weekly", Assert.Single(schedules.GetSchedules()).Name);
        // Deleting an id that no longer exists throws rather than being ignored.
        Assert.Throws<Exception>(() => schedules.DeleteSchedule(nightly.Id));
    }

    [Fact]
    public void RepositoryBackup_IsWrittenAsAZip_AndRestoredIntoAnotherRepository()
    {
        var repoPath = TempFolder.Create();
        var storage = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
        // One item under Schedules and one under Execution, so the restore can show that run
        // history stays out of the backup.
        storage.SetItem("Segments/ws1/Schedules/s1.json", new Item { Name = "Nightly" });
        storage.SetItem("Segments/ws1/Execution/run.json", new Item { Name = "left out of backups" });

        var backups = new RepositoryBackupService(new RepoPathService(repoPath), NullLogger<IRepositoryBackupService>.Instance);
        // Right after the backup, GetLatestBackup must report the file just written.
        var backupFile = backups.BackupRepository();
        Assert.Equal(backupFile, backups.GetLatestBackup());

        var restoredPath = TempFolder.Create();
        using (var zip = new ZipArchive(new MemoryStream(backups.GetBackupFileAsZip(backupFile))))
        {
            // Restore unpacks into the folder it is given rather than into this storage's own
            // path, so a second storage opened on that folder reads the result.
            storage.Restore(zip, restoredPath);
        }

        var restored = new FileRepositoryStorageService(new RepoPathService(restoredPath), new NullRepositoryCacheService());
        Assert.Equal("Nightly", restored.GetItem<Item>("Segments/ws1/Schedules/s1.json").Name);
        Assert.Equal("Nightly", Assert.Single(restored.GetItems<Item>("Segments/ws1/Schedules")).Name);
        Assert.False(restored.ItemExists("Segments/ws1/Execution/run.json"));
    }

    [Fact]
    public void JobHistoryRetention_DeletesRunsOlderThanTheDaysToKeep_ButNotPreservedOrRecentOnes()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        // Two runs are 40 days old and one is 2 days old. With DaysToKeep at 30, only the 40-day
        // runs fall past the cutoff, and of those, kept is spared by its preserve flag.
        foreach (var (id, age) in new[] { ("old", 40), ("kept", 40), ("recent", 2) })
        {
            storage.SetItem($"Segments/ws1/Execution/{id}.db", new Item { Name = id });
            // The Created date in the .json entry is what makes each run old or recent.
            storage.SetItem($"Segments/ws1/Execution/{id}.json", new SaveJobInfoEntry { ExecutionId = id, Name = id, Created = DateTime.Now.AddDays(-age) });
        }
        // FixedSettings hands retention a DaysToKeep of 30 without any stored settings file.
        var history = new JobHistoryRepositoryService(new Workspace(), storage, null, new NullCustomerEventService(), new FixedSettings(new CommonSettings { DaysToKeep = 30 }));
        history.SetPreserveHistoryFlag("kept", true);

        history.EnforceRetention();

        // GetHistory lists only the runs left after retention: old is gone while kept and recent
        // stay.
        Assert.Equal(new[] { "kept", "recent" }, history.GetHistory().Select(x => x.ExecutionId).OrderBy(x => x));
        Assert.False(storage.ItemExists("Segments/ws1/Execution/old.json"));
    }

    [Fact]
    public async Task DataCollectionProjectsExport_IsImportedBackWithItsNavigationAndProjects()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var database = new DatabaseRepositoryServiceRw(new Workspace(), storage, new NullAuditService(), new NullCustomerEventService());
        var project = new SaveDataCollectionModelRw { Name = "Budget 2026" };
        // The navigation entry points at the project by its Id, and the import must bring both
        // back with that link intact.
        var export = database.GetJobsExportAsZipBytes(JobTypeEnum.DataCollectionJobs, new MigrationModelRw
        {
            NavigationModels = [new SaveNavigationModel { Type = JobTypeEnum.DataCollectionJobs, Id = project.Id, Name = "Budget 2026" }],
            SaveProjectModels = [project]
        });

        // The same repository reads the zip back, so the check covers the export format and its
        // reader together.
        var imported = await database.GetImportModelFromZipStream(JobTypeEnum.DataCollectionJobs, new MemoryStream(export));

        Assert.Equal(project.Id, Assert.Single(imported.NavigationModels).Id);
        Assert.Equal("Budget 2026", Assert.Single(imported.SaveProjectModels).Name);
    }

    /// <summary>
    /// Each call builds a fresh repository in its own temporary folder and returns it, so tests can
    /// read what the tree operations stored.
    /// </summary>
    private static (JobDatabaseServiceRw Service, DatabaseRepositoryServiceRw Repository) JobDatabase()
    {
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        var repository = new DatabaseRepositoryServiceRw(new Workspace(), storage, new NullAuditService(), new NullCustomerEventService());
        return (new JobDatabaseServiceRw(repository, null), repository);
    }

    [Fact]
    public void JobTree_ARootJobAsTheDestination_StandsForTheRoot()
    {
        var (jobs, repository) = JobDatabase();
        var report = jobs.Create(DatabaseModelTypeEnumRw.Job, "Report");
        var folder = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Sales");
        // The same name is allowed under different parents: one Report at the root and one inside
        // Sales.
        var moved = jobs.Create(DatabaseModelTypeEnumRw.Job, "Report", folder);

        // A job cannot act as a parent: creating an item under one throws.
        Assert.Throws<Exception>(() => jobs.Create(DatabaseModelTypeEnumRw.Job, "Report", report));
        // Moving onto a job puts the item at the root beside that job. There it clashes with the
        // root Report, so the stored name becomes Report (1).
        jobs.Move(moved, report, false);

        var stored = repository.GetJob(JobTypeEnum.Job, moved);
        Assert.Null(stored.ParentId);
        Assert.Equal("Report (1)", stored.Name);
    }

    [Fact]
    public void JobTree_RenamingToAnotherLetterCaseOfItsOwnName_IsAllowed()
    {
        var (jobs, repository) = JobDatabase();
        var report = jobs.Create(DatabaseModelTypeEnumRw.Job, "Report");
        var sales = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Sales");

        // Renaming to a letter-case variant of the item's own name must not count as a clash with
        // itself, for jobs and folders alike.
        jobs.Rename(report, "REPORT");
        jobs.Rename(sales, "SALES");

        Assert.Equal("REPORT", repository.GetJob(JobTypeEnum.Job, report).Name);
        Assert.Equal("SALES", repository.GetNavigation(JobTypeEnum.Job).Single(x => x.Id == sales).Name);
        jobs.Create(DatabaseModelTypeEnumRw.Job, "Other");
        // A case variant of another item's name still clashes, so names are compared without
        // regard to letter case.
        Assert.Throws<Exception>(() => jobs.Rename(report, "other"));
    }

    [Fact]
    public void JobTree_FoldersCreatedWhileOthersAreDeleted_AreKept()
    {
        var (jobs, repository) = JobDatabase();
        // Forty folders are deleted while forty others are created in parallel, so deletes and
        // creates interleave on the same navigation data.
        var doomed = Enumerable.Range(0, 40).Select(i => jobs.Create(DatabaseModelTypeEnumRw.Folder, $"Old {i}")).ToList();

        var created = new System.Collections.Concurrent.ConcurrentBag<string>();
        Parallel.Invoke(
            () => doomed.ForEach(jobs.Delete),
            () => Enumerable.Range(0, 40).ToList().ForEach(i => created.Add(jobs.Create(DatabaseModelTypeEnumRw.Folder, $"New {i}"))));

        // The navigation must hold exactly the created ids: no new folder lost and no deleted one
        // left behind.
        Assert.Equal(created.OrderBy(x => x), repository.GetNavigation(JobTypeEnum.Job).Select(x => x.Id).OrderBy(x => x));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void JobTree_SameNamedJobsFromTwoFolders_GetDistinctNamesInTheDestination(bool copy)
    {
        var (jobs, repository) = JobDatabase();
        var sales = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Sales");
        var costs = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Costs");
        var archive = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Archive");

        // Two jobs, both named Report and from different folders, go into Archive in one call; in
        // both the move and the copy case, one of them must get the (1) suffix.
        jobs.MoveMultiple([jobs.Create(DatabaseModelTypeEnumRw.Job, "Report", sales), jobs.Create(DatabaseModelTypeEnumRw.Job, "Report", costs)], archive, copy);

        Assert.Equal(new[] { "Report", "Report (1)" },
            repository.GetJobs(JobTypeEnum.Job).Where(x => x.ParentId == archive).Select(x => x.Name).OrderBy(x => x));
    }

    [Fact]
    public async Task JobsExport_OfAFolderAndAJobInIt_HoldsTheJobOnceInsideTheFolder()
    {
        var (jobs, repository) = JobDatabase();
        var sales = jobs.Create(DatabaseModelTypeEnumRw.Folder, "Sales");
        var report = jobs.Create(DatabaseModelTypeEnumRw.Job, "Report", sales);

        // The selection holds the folder and the job inside it; the export must not add the job a
        // second time as a separate item.
        var export = await jobs.GetJobsExportZip([sales, report]);

        var imported = await repository.GetImportModelFromZipStream(JobTypeEnum.Job, new MemoryStream(export));
        // Exactly one project comes back, still parented to the folder.
        Assert.Equal(sales, Assert.Single(imported.SaveProjectModels).ParentId);
    }

    [Fact]
    public void LegacyUpgrades_KeepTheOldCopy_WhenWritingTheNewOneFails()
    {
        var repoPath = TempFolder.Create();
        var storage = new FileRepositoryStorageService(new RepoPathService(repoPath), new NullRepositoryCacheService());
        // Items at the older locations: an account under Identity, cloud settings under the
        // workspace, and the contacts as one list file.
        storage.SetItem("Identity/u1.json", new ApplicationUser { Id = "u1", UserName = "ann" });
        storage.SetItem("Segments/ws1/CloudAPI/settings.json", new CloudConnectorSettings { Enabled = true });
        storage.SetItem("Segments/ws1/Database/contacts.json", new List<SaveContactModel> { new() { Id = "c1" } });
        // A folder standing where each new item goes makes its write fail.
        var blocked = new[]
        {
            Path.Combine(repoPath, "Authentication", "ActiveDirectory", "Accounts", "u1.json"),
            Path.Combine(repoPath, "CloudAPI", "settings.json"),
            Path.Combine(repoPath, "Segments", "ws1", "Database", "Contacts", "c1.json"),
        };
        // Directory.CreateDirectory builds each blocked path as a folder, along with any missing
        // parent folders.
        blocked.ToList().ForEach(x => Directory.CreateDirectory(x));
        var accounts = new AuthenticationRepositoryService(storage);
        var cloudApi = new CloudAPIRepositoryService(storage, new NullAuditService());
        var contacts = new ContactRepositoryService(new Workspace(), storage, new NullAuditService(), new NullCustomerEventService());

        // The account and cloud upgrades finish without throwing despite the blocked writes, while
        // the contacts upgrade lets its failure surface; all three must leave the old items in
        // place.
        accounts.UpgradeAccounts();
        cloudApi.UpgradeStorage();
        Assert.ThrowsAny<Exception>(contacts.UpgradeStorage);
        Assert.Equal("ann", Assert.Single(storage.GetItems<ApplicationUser>("Identity")).UserName);
        Assert.True(storage.GetItem<CloudConnectorSettings>("Segments/ws1/CloudAPI/settings.json")?.Enabled);
        Assert.Equal("c1", Assert.Single(storage.GetItem<List<SaveContactModel>>("Segments/ws1/Database/contacts.json")).Id);

        // The next run, with the writes working, moves them and only then removes the old copy.
        blocked.ToList().ForEach(x => Directory.Delete(x));
        accounts.UpgradeAccounts();
        cloudApi.UpgradeStorage();
        contacts.UpgradeStorage();
        Assert.Equal("ann", storage.GetItem<ApplicationUser>("Authentication/ActiveDirectory/Accounts/u1.json").UserName);
        Assert.Empty(storage.GetItems<ApplicationUser>("Identity"));
        Assert.True(cloudApi.GetSettings().Enabled);
        Assert.Null(storage.GetItem<CloudConnectorSettings>("Segments/ws1/CloudAPI/settings.json"));
        Assert.Equal("c1", Assert.Single(contacts.GetContacts()).Id);
        Assert.False(storage.ItemExists("Segments/ws1/Database/contacts.json"));
    }

    [Fact]
    public void UnreadableItems_AreNotOverwrittenAsMissing()
    {
        // Items cut short, as by a write that did not finish.
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        // The string is stored as the item's text, which GetItemAsString later returns unchanged;
        // here that text is truncated JSON.
        storage.SetItem("Segments/ws1/ScheduleSettings/settings.json", "{ \"Enabled\": ");
        storage.SetItem("Segments/ws1/workspace.json", "{ \"Name\": ");
        storage.SetItem("Segments/ws1/Database/globalappsettings.json", "{ \"Cubes\": ");

        // Reading scheduler settings from the broken file throws instead of falling back to
        // defaults.
        Assert.ThrowsAny<Exception>(() => new ScheduleRepositoryService(new Workspace(), storage, new NullAuditService()).GetSchedulerSettings());
        // The workspace upgrade and the app settings read both complete without throwing, yet
        // neither may replace its broken file with a fresh default.
        new WorkspaceRepositoryService(storage, new NullRepositoryBackupService(), new NullAuditService()).UpgradeWorkspaces();
        new DatabaseRepositoryService(new OnPremStaticWorkspaceLocator("ws1"), storage, new NullAuditService(), new NullCustomerEventService()).GetAppSettings();

        // Each file must still hold exactly its truncated text.
        Assert.Equal("{ \"Enabled\": ", storage.GetItemAsString("Segments/ws1/ScheduleSettings/settings.json"));
        Assert.Equal("{ \"Name\": ", storage.GetItemAsString("Segments/ws1/workspace.json"));
        Assert.Equal("{ \"Cubes\": ", storage.GetItemAsString("Segments/ws1/Database/globalappsettings.json"));
    }
}
