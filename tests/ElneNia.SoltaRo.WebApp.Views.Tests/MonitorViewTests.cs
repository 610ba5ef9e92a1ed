using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.WebApp.UI.Monitor;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

public class MonitorViewTests
{
    [Fact]
    public async Task HeldJobsGrid_ListsOnlyTheRunsHeldForDelivery()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        ctx.Services.AddSingleton<IJobHistoryRepositoryService, JobHistoryRepositoryService>();
        ctx.Services.AddSingleton(Fake<IJobHistoryDatabaseRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<ICustomerEventService>.Create());
        ctx.Services.AddSingleton(Fake<ISettingsRepositoryService>.Create());
        ctx.Services.AddSingleton(Fake<IUserTransientStorageProvider>.Create());
        ctx.Services.AddSingleton(Fake<IBaselineService>.Create());
        ctx.Services.AddSingleton(Fake<IServerLicenseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IDebugSettingsService>.Create());
        ctx.Services.AddSingleton(Fake<IUserJobExecutionDatabaseProvider>.Create());
        ctx.Services.AddSingleton(Fake<IJobInfoFactory>.Create());
        ctx.Services.AddSingleton(Fake<IPendingJobQueue>.Create());
        ctx.Services.AddSingleton(Fake<Blazored.LocalStorage.ILocalStorageService>.Create());

        var storage = ctx.Services.GetRequiredService<IRepositoryStorageService>();
        foreach (var (id, name, held) in new[] { ("e1", "Board Pack", true), ("e2", "Daily Flash", false) })
        {
            storage.SetItem($"Segments/ws1/Execution/{id}.db", new byte[] { 0 });
            storage.SetItem($"Segments/ws1/Execution/{id}.json", new SaveJobInfoEntry { ExecutionId = id, Name = name, HoldForDelivery = held, Created = DateTime.Now });
        }

        var cut = ctx.Render<ActivityHistoryView>(p => p.Add(x => x.GridMode, ActivityHistoryView.HistoryGridModeEnum.HoldForDelivery));

        Assert.Contains("Board Pack", cut.Markup);
        Assert.DoesNotContain("Daily Flash", cut.Markup);
    }
}
