using Microsoft.AspNetCore.Components;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Administration;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI;

/// <summary>
/// Base for a source report provider's settings pane: the pane points _baseProviderSettings at
/// the settings it edits; saving stores them in the source report repository and testing builds
/// the provider from them and tests its connection.
/// </summary>
public abstract class BaseReportProviderAdministrationPane : BaseAdministrationPane
{
    protected ISourceReportProviderSettings _baseProviderSettings;

    [Inject]
    protected ISourceReportRepositoryService _sourceReportRepositoryService { get; set; }

    [Inject]
    public IUserScopedPluginServiceProviderHostRw PluginServiceProviderHost { get; set; }

    public bool LoadingVisible { get; set; }

    protected override string SerializeCurrentSettings()
    {
        return JsonConvert.SerializeObject(_baseProviderSettings, KnownTypesBinder.JsonSettings);
    }

    protected override Task PerformSave()
    {
        _sourceReportRepositoryService.SetSourceReportProviderSettings(_baseProviderSettings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disabled providers are saved without validation.
    /// </summary>
    protected override void CheckThrowValid()
    {
        if (!_baseProviderSettings.Enabled)
            return;
        _baseProviderSettings.CheckThrowValid();
    }

    public async Task OnTest()
    {
        LoadingVisible = true;
        try
        {
            await Task.Run(async () =>
            {
                var reportProvider = PluginServiceProviderHost.CreateReportProvider(_baseProviderSettings);
                await reportProvider.TestConnection();
            });

            LoadingVisible = false;
            StateHasChanged();

            await NotificationService.ShowAlert("Connection Test", "Success");
        }
        catch (Exception ex)
        {
            NotificationService.ShowError(new Exception($"{_baseProviderSettings.RootDisplayName} - Connection Failed", ex));
        }
        finally
        {
            LoadingVisible = false;
        }
    }
}
