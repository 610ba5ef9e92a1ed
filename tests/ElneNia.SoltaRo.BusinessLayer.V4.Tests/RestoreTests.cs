/*
 * Restores the default or an altered v4 backup through DatabaseUpgradeServiceRw into file-backed
 * repositories, then reads jobs, contacts and source-report settings back from them. The Restore
 * helper builds the job, contact and report repositories over one FileRepositoryStorageService in
 * a fresh temp folder, with null audit, event and cache services and one fixed workspace. It
 * returns the repositories, so each test inspects what the restore wrote. The tests cover contacts
 * and upgraded job text, a variable token tied to the sheet that defines it, and a workbook entry
 * copied into the network folder the restore sets up.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class RestoreTests
{
    /// <summary>
    /// Every repository gets ws1, so all of them read and write the same workspace.
    /// </summary>
    private class OneWorkspace : IWorkspaceLocator
    {
        public string GetWorkspaceId() => "ws1";
    }

    private static async Task<(DatabaseRepositoryServiceRw Jobs, ContactRepositoryService Contacts, SourceReportRepositoryService Reports)> Restore(params (string Name, string Text)[] replace)
    {
        // A new folder per call keeps one test from seeing another's restored data.
        var root = Path.Combine(Path.GetTempPath(), "cw-v4-" + Guid.NewGuid().ToString("N"));
        // The repository path as the web app's start sets it.
        Constants.RepoPathForQAUseOnly = root;
        var storage = new FileRepositoryStorageService(new RepoPathService(root), new NullRepositoryCacheService());
        var audit = new NullAuditService();
        var events = new NullCustomerEventService();
        var jobs = new DatabaseRepositoryServiceRw(new OneWorkspace(), storage, audit, events);
        var contacts = new ContactRepositoryService(new OneWorkspace(), storage, audit, events);
        var reports = new SourceReportRepositoryService(new OneWorkspace(), storage, audit);
        // The upgrade service gets the same jobs and reports instances, also wrapped in
        // JobDatabaseServiceRw, so everything it writes is visible through the three repositories
        // returned.
        var service = new DatabaseUpgradeServiceRw(new JobDatabaseServiceRw(jobs, reports), jobs, contacts, reports, audit);

        // With no replacements BackupZip.Create gives the default backup.
        await service.Restore(BackupZip.Create(replace));
        return (jobs, contacts, reports);
    }

    [Fact]
    public async Task A_v4_backup_restores_into_the_job_and_contact_repositories_with_upgraded_text()
    {
        var (jobs, contacts, _) = await Restore();

        var restoredContacts = contacts.GetContacts();
        // Order() makes the check independent of the order in which the repository returns
        // contacts.
        Assert.Equal(["Ann", "Bob"], restoredContacts.Select(x => x.Name).Order());
        // A job of one step has no folder and its step takes the job's name.
        var job = Assert.IsType<SaveJobModelRw>(Assert.Single(jobs.GetJobs(JobTypeEnum.Job)));
        Assert.Equal("Monthly", job.Name);
        // "Sales %r% %d%" must have its legacy tokens replaced, so no percent sign may remain.
        Assert.DoesNotContain("%", job.OutputFileName);
        var subject = job.DistributorMetadata.Single(x => x.Id == EmailDistributor.DistributorID).Settings["EmailSubject"];
        // The %param:Region% token becomes a JSON variable code, so the text after "Sales for "
        // starts with a brace and still names Region.
        Assert.StartsWith("Sales for {", subject);
        Assert.Contains("Region", subject);
        // The restore gives every restored contact one burst set in the job's static burst
        // metadata, matched by contact ID.
        Assert.Equal(restoredContacts.Select(x => x.Id).Order(),
            job.Metadata.GetMetadata<JobBurstStaticMetadata>().BurstSets.Select(x => x.ContactId).Order());
    }

    [Fact]
    public async Task A_variable_in_the_text_points_to_the_worksheet_that_defines_it()
    {
        // Chart is defined on the second sheet, Summary, while the first sheet, Cover, has no
        // parameters, so taking the first sheet would fail the check.
        var (jobs, _, _) = await Restore(("reports.json", """
            [{"Name":"Sales","SourceFileName":"sales.xlsx","Worksheets":[{"Name":"Cover","Included":true},
              {"Name":"Summary","Included":true,"ParameterList":[{"Name":"Chart","ParamType":"Variable","ParamValue":"ChartName:50","WorksheetLocation":"D4"}]}]}]
            """), ("jobs.json", """[{"Name":"Monthly","JobSteps":[{"Name":"Send","DestinationType":"Email","Reports":["Sales"],"EmailSubject":"%param:Chart%"}]}]"""));

        var job = Assert.IsType<SaveJobModelRw>(Assert.Single(jobs.GetJobs(JobTypeEnum.Job)));
        var subject = job.DistributorMetadata.Single(x => x.Id == EmailDistributor.DistributorID).Settings["EmailSubject"];
        var summary = job.Reports.Single().Worksheets.Single(x => x.Name == "Summary");
        // The upgraded subject is a JSON object, and its SheetId must equal the Id the restore
        // gave the Summary worksheet.
        Assert.Equal(summary.Id, Newtonsoft.Json.Linq.JObject.Parse(subject)["SheetId"]?.ToString());
    }

    [Fact]
    public async Task A_workbook_of_the_backup_is_restored_into_the_default_network_folder_on_a_fresh_install()
    {
        // The extra entry sits under SourceFiles\Sales, named after the report Sales, and holds
        // the text "workbook" as the file's contents.
        var (jobs, _, reports) = await Restore(("SourceFiles\\Sales\\sales.xlsx", "workbook"));

        // Assert.Single fails unless the restore left exactly one source-report provider on the
        // fresh install, and IsType requires it to be a network provider.
        var provider = new NetworkReportProvider(Assert.IsType<NetworkReportProviderSettings>(Assert.Single(reports.GetSourceReportProviderSettings())));
        var file = Assert.Single(Assert.IsType<SaveJobModelRw>(Assert.Single(jobs.GetJobs(JobTypeEnum.Job))).Reports).File;
        Assert.Equal(provider.Settings.ProviderInstanceID, file.ProviderInstanceId);
        // Reading the file through the provider's own path shows the entry's contents were copied
        // to disk, not merely referenced.
        Assert.Equal("workbook", File.ReadAllText(provider.GetOpenFileNetworkPath(file)));
    }
}
