using Microsoft.AspNetCore.Components;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Administration;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.UI;

/// <summary>
/// Base for a distributor's settings pane, as BaseDatasourceAdministrationPane is for a
/// connection's: the pane points _baseDistributorSettings at the settings it edits; saving stores
/// them in the distributor repository and testing builds the distributor from them and runs its
/// test.
/// </summary>
public abstract class BaseDistributorAdministrationPane : BaseAdministrationPane
{
    protected IDistributorSettings _baseDistributorSettings;

    [Inject]
    public IDistributorRepositoryService DistributorService { get; set; }

    [Inject]
    public IUserScopedPluginServiceProviderHostRw PluginServiceProviderHost { get; set; }

    public bool LoadingVisible { get; set; }

    protected override string SerializeCurrentSettings()
    {
        return JsonConvert.SerializeObject(_baseDistributorSettings, KnownTypesBinder.JsonSettings);
    }

    protected override Task PerformSave()
    {
        DistributorService.SetDistributorSettings(_baseDistributorSettings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disabled distributors are saved without validation.
    /// </summary>
    protected override void CheckThrowValid()
    {
        if (!_baseDistributorSettings.Enabled)
            return;
        _baseDistributorSettings.CheckThrowValid();
    }

    /// <summary>
    /// Builds the distributor from the edited settings and runs its test off the UI context.
    /// </summary>
    protected virtual Task PerformTest()
    {
        return Task.Run(async () =>
        {
            using var distributor = PluginServiceProviderHost.CreateDistributor(_baseDistributorSettings);
            await distributor.Test();
        });
    }

    public async Task OnTest()
    {
        LoadingVisible = true;
        try
        {
            await PerformTest();

            LoadingVisible = false;
            StateHasChanged();

            await NotificationService.ShowAlert("Distributor Test", "Success");
        }
        catch (Exception ex)
        {
            NotificationService.ShowError(new Exception($"{_baseDistributorSettings.DistributorName} - Test Failed", ex));
        }
        finally
        {
            LoadingVisible = false;
        }
    }
}
