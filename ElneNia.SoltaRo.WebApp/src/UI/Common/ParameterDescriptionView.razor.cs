/*
 * Shows a text description of the bound parameter value, recomputed through the plugin service
 * host each time parameters are set, with a placeholder when no description is available.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
namespace ElneNia.SoltaRo.WebApp.UI.Common;

public partial class ParameterDescriptionView : ComponentBase {

    [Inject] IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
    
    [Parameter] public IParameterValue ParameterModel { get; set; }

    private string _paramText;

    protected override async Task OnParametersSetAsync() {
        _paramText = await GetParamText(ParameterModel);
        await base.OnParametersSetAsync();
    }
    
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    
    private async Task<string> GetParamText(IParameterValue parameter) {
        // A null parameter, a null description and an empty description all end up as the same
        // "not specified..." placeholder.
        string? text = parameter == null ? null : await parameter.Value.GetDescription(_pluginServiceProviderHost, false, false);
        text = text ?? "not specified...";
        return string.IsNullOrEmpty(text) ? "not specified..." : text;
    }

}
