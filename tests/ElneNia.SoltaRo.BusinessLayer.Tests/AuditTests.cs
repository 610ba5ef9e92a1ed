using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class AuditTests
{
    [Fact]
    public void AuditEntries_AreWrittenAndReadBackWithTheirContext()
    {
        var repoPath = TempFolder.Create();
        var repository = new OnPremAuditServiceRepository(new RepoPathService(repoPath),
            new FixedSettings(new CommonSettings { EnableAuditLogging = true }), NullLogger<IAuditServiceRepository>.Instance);
        var audit = new OnPremWebAuditService(repository);

        using (audit.SetUserContext("alice", "customer1"))
        using (audit.SetObjectContext(ObjectCategoryEnum.Job, "Schedule", "Nightly"))
        using (audit.AddContextMessage("saving from the schedule editor"))
        {
            audit.LogMessage("Schedule saved");
        }
        // Outside an object scope of a logged category nothing is written.
        audit.LogMessage("not audited");

        var file = Assert.Single(repository.GetAuditFiles());
        var entries = repository.GetLogEntries(file);
        var entry = entries.Last();
        Assert.Equal("Schedule saved", entry.Message);
        Assert.Equal("alice", entry.User.UserId);
        Assert.Equal("Schedule", entry.ObjectContext.ObjectType);
        Assert.Equal("Nightly", entry.ObjectContext.ObjectName);
        Assert.Equal("OnPrem", entry.Environment.HostingType);
        Assert.Contains(entry.TraceMessages, x => x.Message == "saving from the schedule editor");
        Assert.DoesNotContain(entries, x => x.Message == "not audited");
    }
}
