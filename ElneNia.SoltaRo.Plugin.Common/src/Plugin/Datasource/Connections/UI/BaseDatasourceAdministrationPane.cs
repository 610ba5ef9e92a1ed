/*
 * Base Blazor administration pane for editing one datasource connection. Subclasses set
 * _baseDatasourceConnection. This base serializes it through the KnownTypesBinder JSON settings,
 * saves it by adding it to the repository, and validates it only when it is enabled. It also runs
 * the connection's test on a background thread while a loading flag is shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.Utils.Static;
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI
{
  public abstract class BaseDatasourceAdministrationPane : BaseAdministrationPane
  {
    /// <summary>
    /// Used without a null check by every override below, so it must be assigned before any of them
    /// run.
    /// </summary>
    protected IDatasourceConnection _baseDatasourceConnection;
        [Inject]
        public ILogger Logger { get; set; }

        [Inject]
        public ICWHarLoggingFactory HarLoggingFactory { get; set; }

    [Inject]
    public IDatasourceRepositoryService DatasourceRepositoryService { get; set; }

    public bool LoadingVisible { get; set; }

    protected override string SerializeCurrentSettings()
    {
      return JsonConvert.SerializeObject(_baseDatasourceConnection, KnownTypesBinder.JsonSettings);
    }

    protected override Task PerformSave()
    {
      this.DatasourceRepositoryService.AddConnection(this._baseDatasourceConnection);
      return Task.CompletedTask;
    }

    protected override void CheckThrowValid()
    {
      // Disabled connections skip validation entirely and can be saved with incomplete settings.
      if (!this._baseDatasourceConnection.Enabled)
        return;
      this._baseDatasourceConnection.CheckThrowValid();
    }

    public async Task OnTest(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
      LoadingVisible = true;
      try
      {
        // The test runs on the thread pool so the UI is not blocked; any exception it throws comes
        // back through this await into the catch.
        await Task.Run(async () =>
        {
          await _baseDatasourceConnection.TestConnection(logger, harLoggingFactory);
        });

        // The spinner is cleared and a render is requested before the success alert is awaited, so
        // it is gone while the alert shows. The failure path only resets the flag in finally,
        // without a render call.
        LoadingVisible = false;
        StateHasChanged();

        await NotificationService.ShowAlert("Connection Test", "Success");
      }
      catch (Exception ex)
      {
        // The error is wrapped with the connection's friendly name and shown without being
        // awaited.
        NotificationService.ShowError(new Exception($"{_baseDatasourceConnection.FriendlyName} - Connection Failed", ex));
      }
      finally
      {
        LoadingVisible = false;
      }
    }
  }
}
