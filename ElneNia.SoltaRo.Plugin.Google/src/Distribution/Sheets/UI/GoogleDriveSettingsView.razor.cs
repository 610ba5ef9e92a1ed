/*
 * Blazor administration pane that, on initialization, loads the Sheets distributor settings from
 * the distributor service and stores the same object in the base pane's settings field.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.UI;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets.UI;

public partial class GoogleDriveSettingsView : BaseDistributorAdministrationPane {

    [Parameter] public string DistributorId { get; set; }

    protected SheetsDistributorSettings _distributorSettings;

    protected override Task OnInitializedAsync() {
        _distributorSettings = DistributorService.GetDistributorSettings<SheetsDistributorSettings>();
        // Both fields are set before the base initializer runs, so it already sees the settings.
        _baseDistributorSettings = _distributorSettings;
        return base.OnInitializedAsync();
    }

}
