/*
 * Renders the template picker dialog inside a MudDialogProvider and runs its Rename command
 * against a real MessageTemplateRepositoryService kept in a new temp folder. The prompt fake
 * answers with the name it is offered, so renaming a template to its own name must raise no error
 * and must not add a second template.
 */
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The notifications' message templates, with the app's template store on a fresh folder.
/// </summary>
public class NotificationTests
{
    [Fact]
    public async Task MessageTemplate_RenamedToTheNameItHas_IsNoDuplicate()
    {
        await using var ctx = ViewTestSupport.CreateContext();
        var errors = new List<object>();
        // The rename prompt is confirmed with the name it offers.
        ctx.Services.AddSingleton(Fake<IUserNotifyService>.Create(new() { ["ShowPrompt"] = a => Task.FromResult((string)a[2]), ["ShowError"] = a => { errors.Add(a[0]); return null; } }));
        // The null cache, event and audit services leave the repository as plain file storage
        // under workspace ws1.
        var storage = new FileRepositoryStorageService(new RepoPathService(Directory.CreateTempSubdirectory("cw-templates").FullName), new NullRepositoryCacheService());
        var templates = new MessageTemplateRepositoryService(new OnPremStaticWorkspaceLocator("ws1"), storage, new NullCustomerEventService(), new NullAuditService());
        // One template exists before the dialog opens, so Assert.Single below fails if the rename
        // stored a copy.
        templates.SetTemplate(new MessageTemplateItem { Name = "Reminder", Subject = "Forms due", Body = "<p>Please submit.</p>" });
        ctx.Services.AddSingleton<IMessageTemplateRepositoryService>(templates);
        ctx.Services.AddSingleton<IVariableService, VariableService>();
        ctx.Services.AddSingleton<IDebugSettingsService>(new OnPremDebugSettingsService());

        var dialogs = ctx.Render<MudDialogProvider>();
        // ShowAsync runs on the renderer's dispatcher, and the dialog appears inside the provider
        // rendered above.
        await dialogs.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<PillSelectTemplateDialog>("Load a Message Template"));
        // Each element is found and clicked in one renderer call, so a re-render between the two can't drop its handler.
        dialogs.WaitForElement("button[title='More Options...']");
        await dialogs.InvokeAsync(() => dialogs.Find("button[title='More Options...']").Click());
        // The context menu appears asynchronously, so the test waits until a Rename item exists
        // before clicking it.
        dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll(".jobs-reports-report-selection-contextmenu-item"), x => x.TextContent.Contains("Rename")));
        await dialogs.InvokeAsync(() => dialogs.FindAll(".jobs-reports-report-selection-contextmenu-item").First(x => x.TextContent.Contains("Rename")).Click());

        Assert.Empty(errors);
        Assert.Equal("Reminder", Assert.Single(templates.GetTemplates()).Name);
    }
}
