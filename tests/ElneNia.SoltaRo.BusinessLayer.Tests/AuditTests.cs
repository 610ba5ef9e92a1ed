/*
 * Tests of audit logging: messages logged through the on-prem audit service are written to the
 * repository's audit files and read back with their user, object and trace context. Both are built
 * directly in the first test and through a dependency-injection setup in the second. The third
 * test checks that the audit factory tries to resolve the service again after one resolution
 * throws. The last checks that a session action takes its session link and activity fields from
 * the items it is built from.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class AuditTests
{
    [Fact]
    public void AuditEntries_AreWrittenAndReadBackWithTheirContext()
    {
        // Each test uses a new temporary folder, so any audit file found there was written by that
        // test alone.
        var repoPath = TempFolder.Create();
        // Audit logging is switched on through fixed settings, and the repository is built by
        // hand, without a service provider.
        var repository = new OnPremAuditServiceRepository(new RepoPathService(repoPath),
            new FixedSettings(new CommonSettings { EnableAuditLogging = true }), NullLogger<IAuditServiceRepository>.Instance);
        var audit = new OnPremWebAuditService(repository);

        // The user, object and trace scopes stay open around the logged message, so that entry
        // carries all three; they close in reverse order as the using blocks end.
        using (audit.SetUserContext("alice", "customer1"))
        using (audit.SetObjectContext(ObjectCategoryEnum.Job, "Schedule", "Nightly"))
        using (audit.AddContextMessage("saving from the schedule editor"))
        {
            audit.LogMessage("Schedule saved");
        }
        // Outside an object scope of a logged category nothing is written.
        audit.LogMessage("not audited");

        // Exactly one audit file must exist in the new folder.
        var file = Assert.Single(repository.GetAuditFiles());
        var entries = repository.GetLogEntries(file);
        // Only the last entry read back is checked for the saved message's context.
        var entry = entries.Last();
        Assert.Equal("Schedule saved", entry.Message);
        Assert.Equal("alice", entry.User.UserId);
        Assert.Equal("Schedule", entry.ObjectContext.ObjectType);
        Assert.Equal("Nightly", entry.ObjectContext.ObjectName);
        // No value in the test sets the hosting type; the on-prem audit service supplies it.
        Assert.Equal("OnPrem", entry.Environment.HostingType);
        Assert.Contains(entry.TraceMessages, x => x.Message == "saving from the schedule editor");
        Assert.DoesNotContain(entries, x => x.Message == "not audited");
    }

    /// <summary>
    /// As the web app joins them: the audit service is built while the settings it reads are
    /// written through the storage's audit factory, and a schedule saved in a user's scope is
    /// audited under its object context.
    /// </summary>
    [Fact]
    public void ScheduleSaved_InAScope_IsAudited()
    {
        var repoPath = TempFolder.Create();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IRepoPathService>(new RepoPathService(repoPath));
        services.AddSingleton<IRepositoryCacheService, NullRepositoryCacheService>();
        services.AddSingleton<IRepositoryStorageService, FileRepositoryStorageService>();
        services.AddSingleton<ISettingsRepositoryService, SettingsRepositoryService>();
        services.AddSingleton<IAuditServiceRepository, OnPremAuditServiceRepository>();
        services.AddSingleton<IAuditServiceFactory, AuditServiceFactory>();
        services.AddSingleton<IAuditService, OnPremWebAuditService>();
        services.AddSingleton<IWorkspaceLocator>(new OnPremStaticWorkspaceLocator("ws1"));
        // The schedule repository is scoped, so it is resolved from a scope created below rather
        // than from the root provider.
        services.AddScoped<IScheduleRepositoryService, ScheduleRepositoryService>();
        using var provider = services.BuildServiceProvider();

        using (var scope = provider.CreateScope())
            scope.ServiceProvider.GetRequiredService<IScheduleRepositoryService>().AddUpdateSchedule(new ScheduledItem { Name = "Nightly" });

        var repository = provider.GetRequiredService<IAuditServiceRepository>();
        // Every audit file is searched, because the test does not fix which file receives the
        // schedule's entry.
        Assert.Contains(repository.GetAuditFiles().SelectMany(repository.GetLogEntries), x => x.ObjectContext.ObjectName == "Nightly");
    }

    [Fact]
    public void AuditService_IsResolvedAgain_AfterOneResolutionFailed()
    {
        var repository = new OnPremAuditServiceRepository(new RepoPathService(TempFolder.Create()),
            new FixedSettings(new CommonSettings { EnableAuditLogging = true }), NullLogger<IAuditServiceRepository>.Instance);
        var audit = new OnPremWebAuditService(repository);
        var calls = 0;
        // The transient registration runs the lambda on each resolution: the first call (calls
        // becomes 1) throws, and each later call returns the same audit instance.
        using var provider = new ServiceCollection()
            .AddTransient<IAuditService>(_ => ++calls == 1 ? throw new InvalidOperationException("settings not ready") : audit)
            .BuildServiceProvider();
        var factory = new AuditServiceFactory(provider);

        // The first failure reaches the caller; the second call then resolves again and gets the
        // instance, which shows the factory did not keep the failure.
        Assert.Throws<InvalidOperationException>(() => factory.GetAuditService());
        Assert.Same(audit, factory.GetAuditService());
    }

    [Fact]
    public void UserSessionAction_BuiltFromASessionItem_IsLinkedToThatSession()
    {
        // The session's Id and the activity's UserSessionId are both 7, so the
        // CustomerUserSessionId check holds whichever of the two the action takes it from.
        var session = new AuditUserSessionItem { Id = 7, UserId = 42, SessionId = "s1" };
        var action = new AuditCustomerUserSessionAction(session, new AuditUserSessionActivityItem { UserSessionId = 7, Identifier = "job1", Message = "ran" });

        Assert.Equal(7, action.CustomerUserSessionId);
        Assert.Equal("job1", action.Identifier);
        Assert.Equal("ran", action.Message);
    }
}
