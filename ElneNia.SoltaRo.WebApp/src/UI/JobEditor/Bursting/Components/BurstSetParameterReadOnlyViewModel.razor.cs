/*
 * Shows one burst set parameter as read-only text. On initialization it looks up the named
 * parameter in the set, wraps its stored value in a parameter value model through the plugin
 * factory, and asks that model for a description using the user-scoped plugin host.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components
{
    public partial class BurstSetParameterReadOnlyViewModel : ComponentBase
    {
        [Parameter]
        public SaveBurstSetModel BurstSet { get; set; }
        
        [Parameter]
        public string ParameterName { get; set; }
                
        [Inject] private ISideBarService _sideBarService { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
        
        public string Description { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // BurstSet and ParameterName must be set before initialization; the description is
            // computed only here, so later changes to either parameter do not refresh it.
            SaveBurstParameterModel parameter = BurstSet.GetParameter(ParameterName);
            IParameterValueModel parameterModel = PluginFactoryService.CreateParameterValueModel(parameter.Value);
            // The description is requested whether or not the parameter has a value, unlike the
            // editable view, which substitutes placeholder text.
            Description = await parameterModel.GetDescription(_pluginServiceProviderHost, false, false);

            await base.OnInitializedAsync();
        }
    }
}
