/*
 * Tests that render the job editor's distribution, bursting and variable views with bUnit, drive
 * them the way a user would, and then check what gets stored. The views are driven by changing
 * selects, clicking buttons and sending HTML to pill editors. CreateContext builds one service
 * container and a new job for each test, and Type sends input to one pill editor. Most tests call
 * Save on the JobEditItem and read the job back through the job database service to check the
 * stored values. One test first restores a v4 backup, and the last renders a single variable
 * editor over a job built in memory, with no database.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Metadata.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;
using ElneNia.SoltaRo.BusinessLayer.V4.Database;
using ElneNia.SoltaRo.BusinessLayer.V4.Tests;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders.Discovery;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors;
using ElneNia.SoltaRo.WebApp.UI.Variables;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The job editor's distribution, bursting and variables views over the app's job database in a
/// fresh folder: what is edited in the view is saved and read back from the database.
/// </summary>
public class DistributionViewTests
{
    /// <summary>
    /// Registers the job, repository, contact, variable and settings services as singletons,
    /// creates a job named "Board Pack" and wraps it in a JobEditItem. The caller owns the returned
    /// context and disposes it with await using.
    /// </summary>
    private static BunitContext CreateContext(out IJobDatabaseServiceRw database, out JobEditItem editItem)
    {
        // As the app's start does, before jobs are read or saved.
        if (KnownTypesBinder.JsonSettings == null)
            KnownTypesBinder.Initialize(NullLogger.Instance);
        var ctx = ViewTestSupport.CreateContext();
        ctx.Services.AddSingleton<ICustomerEventService, NullCustomerEventService>();
        ctx.Services.AddSingleton<IDatabaseRepositoryServiceRw, DatabaseRepositoryServiceRw>();
        ctx.Services.AddSingleton<ISourceReportRepositoryService, SourceReportRepositoryService>();
        ctx.Services.AddSingleton<IJobDatabaseServiceRw, JobDatabaseServiceRw>();
        ctx.Services.AddSingleton<IContactRepositoryService, ContactRepositoryService>();
        ctx.Services.AddSingleton<IContactService, ContactService>();
        ctx.Services.AddSingleton<IDistributorRepositoryService, DistributorRepositoryService>();
        ctx.Services.AddSingleton<IDatasourceRepositoryService, DatasourceRepositoryService>();
        ctx.Services.AddSingleton<IMessageTemplateRepositoryService, MessageTemplateRepositoryService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService { IsQAMode = true });
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        // The source report service and the plugin service host come from Fake<T>.Create rather
        // than from real implementations.
        ctx.Services.AddSingleton(Fake<ISourceReportService>.Create());
        ctx.Services.AddSingleton(Fake<IUserScopedPluginServiceProviderHostRw>.Create());

        // This first resolve comes after every registration above, because the provider is built
        // from those registrations when it is first used.
        database = ctx.Services.GetRequiredService<IJobDatabaseServiceRw>();
        var id = database.Create(DatabaseModelTypeEnumRw.Job, "Board Pack");
        // The edit item and later GetJob calls share the same singleton database, so what Save
        // writes is what the assertions read back.
        editItem = new JobEditItem(JobTypeEnum.Job, id, null, database, ctx.Services.GetRequiredService<IDatabaseRepositoryServiceRw>(), NullLogger.Instance);
        return ctx;
    }

    /// <summary>
    /// Runs OnEditorInput on the renderer's dispatcher. The index counts PillEditor components in
    /// render order within the given component, so index 5 inside EmailEditor is the editor the
    /// test stores as EmailSubject.
    /// </summary>
    private static Task Type(IRenderedComponent<IComponent> editor, int index, string html) =>
        editor.InvokeAsync(() => editor.FindComponents<PillEditor>()[index].Instance.OnEditorInput(html));

    [Fact]
    public async Task DistributionSteps_EditedInTheView_AreSavedToTheJob()
    {
        await using var ctx = CreateContext(out var database, out var editItem);
        var job = (JobModelRw)editItem.Job;
        // Lists six distributors so that each of their editors is rendered in the view.
        job.DestinationTypes = [EmailDistributor.DistributorID, TeamsDistributor.DistributorID, SlackDistributor.DistributorID,
            SharePointDistributor.DistributorID, SheetsDistributor.DistributorID, FileShareDistributor.DistributorID];

        var cut = ctx.Render<DistributionView>(p => p.Add(x => x.JobEditItem, editItem).Add(x => x.Job, job));
        // The later assertion that the output file type is PDF checks this choice of option "1".
        cut.Find("select.k-multiselect").Change(new ChangeEventArgs { Value = new[] { "1" } });
        await Type(cut.FindComponent<EmailEditor>(), 0, "ann@example.com");
        // The input is HTML, so the escaped "&amp;" is stored as a plain "&" in the subject.
        await Type(cut.FindComponent<EmailEditor>(), 5, "Sales &amp; costs");
        await Type(cut.FindComponent<TeamsEditor>(), 0, "finance@example.com");
        // Option "0" of the Teams select is stored as the Group chat type.
        cut.FindComponent<TeamsEditor>().Find("select").Change("0");
        await Type(cut.FindComponent<SlackEditor>(), 0, "#board");
        await Type(cut.FindComponent<SharePointEditor>(), 0, "/Shared/Packs");
        // The second pill editor in GoogleDriveEditor is stored under the Sheets distributor as
        // FolderPath.
        await Type(cut.FindComponent<GoogleDriveEditor>(), 1, "Packs");
        await Type(cut.FindComponent<NetworkFileEditor>(), 0, @"\\server\packs");
        await Type(cut.FindComponent<QaEditor>(), 0, "/tmp/tests");
        editItem.Save();

        var saved = (JobModelRw)database.GetJob(job.Id);
        // Reads a distributor's setting from its storage bag with a null default, so a setting
        // that was never saved fails the assertion as null.
        string Setting(string distributor, string name) => saved.DistributorMetadata.GetStorageBag(distributor).GetProperty(name, null);
        Assert.Equal(JobStepOutputFileType.PDF, saved.OutputFileType);
        Assert.Equal("ann@example.com", Setting(EmailDistributor.DistributorID, "EmailTo"));
        Assert.Equal("Sales & costs", Setting(EmailDistributor.DistributorID, "EmailSubject"));
        Assert.Equal("finance@example.com", Setting(TeamsDistributor.DistributorID, "EmailTo"));
        Assert.Equal(nameof(TeamsChatType.Group), Setting(TeamsDistributor.DistributorID, "TeamsChatType"));
        Assert.Equal("#board", Setting(SlackDistributor.DistributorID, "SlackChannel"));
        Assert.Equal("/Shared/Packs", Setting(SharePointDistributor.DistributorID, "SharePointFilePath"));
        Assert.Equal("Packs", Setting(SheetsDistributor.DistributorID, "FolderPath"));
        Assert.Equal(@"\\server\packs", Setting(FileShareDistributor.DistributorID, "OutputFilePath"));
        Assert.Equal("/tmp/tests", Setting(TestDistributor.DistributorID, "OutputFilePath"));
    }

    [Fact]
    public async Task RestoredV4EmailStep_OpensInTheEmailEditor()
    {
        // The upgrade stores the e-mail fields that the v4 step left unset (priority, Cc, ...) as nulls.
        var backup = BackupZip.Create();
        // Runs without the null check that CreateContext uses, so the binder is set up again even
        // when an earlier test has already set it. CreateContext then skips its own call.
        KnownTypesBinder.Initialize(NullLogger.Instance); // as the app's start does, once the plugins are loaded
        await using var ctx = CreateContext(out var database, out _);
        // ActivatorUtilities builds the upgrade service from the container, so the backup is
        // restored into the same database the editor reads.
        await ActivatorUtilities.CreateInstance<DatabaseUpgradeServiceRw>(ctx.Services).Restore(backup);
        // Single throws unless the restored data holds exactly one job named "Monthly". The "Board
        // Pack" job from CreateContext is still in the database but is not used here.
        var editItem = new JobEditItem(JobTypeEnum.Job, database.GetJobs().Single(x => x.Name == "Monthly").Id, null, database,
            ctx.Services.GetRequiredService<IDatabaseRepositoryServiceRw>(), NullLogger.Instance);

        var cut = ctx.Render<DistributionView>(p => p.Add(x => x.JobEditItem, editItem).Add(x => x.Job, (JobModelRw)editItem.Job));
        // The address is checked in the rendered markup, which shows that the step with its null
        // fields was loaded into the editor.
        Assert.Contains("boss@example.com", cut.FindComponent<EmailEditor>().Markup);
    }

    [Fact]
    public async Task BurstSets_StaticSqlAndExcel_AreSavedToTheJob()
    {
        await using var ctx = CreateContext(out var database, out var editItem);
        var job = (JobModelRw)editItem.Job;

        // BurstingView gets only the Job, which is the same object the edit item saves, so edits
        // in the view reach the database when Save is called.
        var cut = ctx.Render<BurstingView>(p => p.Add(x => x.Job, job));
        // The buttons are looked up again before each click because the click re-renders the view.
        // Two clicks give the two static burst sets checked below.
        cut.FindAll("button").First(b => b.TextContent.Contains("Add a Set")).Click();
        cut.FindAll("button").First(b => b.TextContent.Contains("Add a Set")).Click();
        editItem.Save();
        Assert.Equal(2, ((JobModelRw)database.GetJob(job.Id)).GetMetadata<JobBurstStaticMetadata>().BurstSets.Count);

        // Option "1" switches the burst mode to SQL, and option "2" further down switches it to
        // Excel file, as the assertions after each Save show.
        cut.Find("select.k-dropdownlist").Change("1");
        // The textarea found here holds the SQL query, which is saved into the SQL burst metadata.
        cut.Find("textarea").Change("select Region, Contact from Regions");
        editItem.Save();

        var saved = (JobModelRw)database.GetJob(job.Id);
        Assert.Equal(BurstModeOptionEnum.Sql, saved.BurstMode);
        Assert.Equal("select Region, Contact from Regions", saved.GetMetadata<JobBurstSqlMetadata>().SqlQuery);

        cut.Find("select.k-dropdownlist").Change("2");
        // The first input inside ExcelFileBurstSets is the one stored as ValueDelimiter.
        cut.FindComponent<ExcelFileBurstSets>().Find("input").Change(";");
        editItem.Save();

        saved = (JobModelRw)database.GetJob(job.Id);
        Assert.Equal(BurstModeOptionEnum.ExcelFile, saved.BurstMode);
        Assert.Equal(";", saved.GetMetadata<JobBurstExcelMetadata>().ValueDelimiter);
    }

    [Fact]
    public async Task Variable_EditedInTheSideBar_IsStoredAsItsJsonAndFoundInTheSavedJob()
    {
        await using var ctx = CreateContext(out var database, out var editItem);
        var job = (JobModelRw)editItem.Job;
        var variables = ctx.Services.GetRequiredService<IVariableService>();
        // The HTML pill for a timestamp variable. It is compared with a template's default HTML
        // and then typed into the first pill editor.
        var pill = new VariableCodeTimestamp().ToHtmlPill();

        var cut = ctx.Render<DistributionView>(p => p.Add(x => x.JobEditItem, editItem).Add(x => x.Job, job));
        // The view must offer a variable template whose default HTML is exactly this pill.
        Assert.Contains(cut.FindAll(".variable-template"), x => x.GetAttribute("data-defaulthtml") == pill);
        // Index 0 across the whole view is the pill editor whose text is saved as OutputFileName.
        await Type(cut, 0, "Pack " + pill);

        // A click on the pill opens its editor in the side bar.
        var sideBar = ctx.Services.GetRequiredService<ISideBarService>();
        // The handler is attached before the edit call so that it captures the options the side
        // bar is opened with.
        SideBarOptions opened = null;
        sideBar.OnShowSideBar += options => opened = options;
        await cut.InvokeAsync(() => cut.FindComponent<VariablesView>().Instance.InvokeEditVariable(new VariableCodeTimestamp().ToJsonStringForHTML()));
        Assert.Equal(typeof(VariableTimeStampEditorView), opened?.ComponentType);
        editItem.Save();

        var saved = (JobModelRw)database.GetJob(job.Id);
        // The pill is stored as the variable's JSON, so the saved name is "Pack " followed by an
        // opening brace.
        Assert.StartsWith("Pack {", saved.OutputFileName);
        // GetUsedVariables finds exactly one variable in the saved job, and it is the timestamp.
        Assert.IsType<VariableCodeTimestamp>(Assert.Single(saved.GetUsedVariables(variables)));
    }

    [Fact]
    public async Task ValueVariable_AnotherReportChosen_IsSavedWithoutTheFirstReportsSheet()
    {
        // This test does not use CreateContext and has no database. It checks only the spec that
        // the editor returns.
        await using var ctx = ViewTestSupport.CreateContext();
        // Worksheet discovery is faked to return null metadata, so the editor renders without real
        // workbook data.
        ctx.Services.AddSingleton(Fake<IReportParametersDiscoveryService>.Create(new() { ["GetWorksheetMetadata"] = _ => Task.FromResult<WorkbookVariableItem>(null) }));
        // Builds a report with a single worksheet named "Summary" whose id is the report id plus
        // "-summary", so "sales" gets "sales-summary".
        SaveReportModel Report(string id) => new()
        {
            Id = id, Name = id + ".xlsx", File = new SourceFileDescriptor { Type = ReportSourceFileType.LocalFile },
            Worksheets = [new SaveWorksheetModel { Id = id + "-summary", ReportId = id, Name = "Summary", MappedParameters = new(), Metadata = new() }],
        };
        var job = new JobModelRw(new SaveJobModelRw { Id = "j1", Name = "Board Pack", Reports = [Report("sales"), Report("costs")] }, null);
        // The variable starts out pointing at cell B2 on the sales report's summary sheet.
        var saved = new VariableCodeExcelValue { ReportId = "sales", SheetId = "sales-summary", Range = "B2" };

        var cut = ctx.Render<VariableExcelValueEditorView>(p => p.Add(x => x.Job, job).Add(x => x.VariableCode, saved));
        // Option "1" of the first dropdown is the second report, "costs".
        cut.FindAll("select.k-dropdownlist")[0].Change("1");

        var spec = (VariableCodeExcelValue)cut.Instance.GetVariableSpec();
        // Choosing another report drops the first report's sheet, leaving the sheet id null and
        // the range empty rather than keeping "sales-summary" and "B2".
        Assert.Equal(("costs", null, ""), (spec.ReportId, spec.SheetId, spec.Range));
    }
}
