/*
 * Shows and edits one burst set parameter alongside the job parameter of the same name.
 * LoadParameter fills Description and a CSS class suffix from the set's value, falling back to the
 * job's value as a default. OnEditParameter opens a sidebar dialog whose save callback writes the
 * edited value into the burst set and reruns LoadParameter, so the text and styling follow the
 * edit.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Bursting.Components
{
    public partial class BurstSetParameterViewModel : ComponentBase
    {
        [Parameter]
        public JobModelRw Job { get; set; }
        
        [Parameter]
        public SaveBurstSetModel BurstSet { get; set; }
        
        [Parameter]
        public string ParameterName { get; set; }
        
        public string ExtraClass { get; set; }
        public string Description { get; set; }

        [Inject] private ISideBarService _sideBarService { get; set; }
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await LoadParameter();

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Example: the set has no value and the job's value describes as X, giving "Default: X"
        /// with " default-text". If the set has its own value, its description is used with "
        /// override-text". With neither, the text is "not specified..." and the class is empty.
        /// </summary>
        private async Task LoadParameter()
        {
            SaveBurstParameterModel parameter = BurstSet.GetParameter(ParameterName);
            IParameterValueModel parameterValue = PluginFactoryService.CreateParameterValueModel(parameter.Value);
            string? description = parameterValue.HasValue
                ? await parameterValue.GetDescription(_pluginServiceProviderHost, false, false)
                : "not specified...";
            
            // The job must hold a parameter named ParameterName, since its Value is read without a
            // null check.
            JobParameterModel jobParameterModel = Job.GetJobParameter(ParameterName);
            // Reset first, because LoadParameter also runs after each save and the class from an
            // earlier state must not carry over.
            ExtraClass = "";
            if (!parameterValue.HasValue && jobParameterModel.Value.HasValue)
            {
                string jobDescription = await jobParameterModel.Value.GetDescription(_pluginServiceProviderHost, false, false);
                description = $"Default: {jobDescription}";
                ExtraClass = " default-text";
            }

            // The class values start with a space so they can be appended to a class already
            // present in the markup.
            if (!parameterValue.HasValue && jobParameterModel.Value.HasValue)
            {
                ExtraClass = " default-text";
            }
            else  if (parameterValue.HasValue)
            {
                ExtraClass = " override-text";
            }
            
            Description = description;
            
            await base.OnParametersSetAsync();
        }

        private void OnEditParameter()
        {
            try
            {    
                // The dialog receives the job's full parameter list and a burst parameter model
                // wrapping this set's parameter for editing.
                SideBarOptions sideBarOptions = new SideBarOptions()
                {
                    ComponentType = typeof(EditParametersViewDialog),
                    Parameters = new Dictionary<string, object>
                    {
                        { "ParameterList", Job.GetJobParameters() },
                        { "ParameterModel", new BurstParameterModel(BurstSet.GetParameter(ParameterName)) }
                    },
                    Title = $"Edit {ParameterName}",
                    ShowSave = true,
                    CloseCallback = (() =>
                    { 
                        // Re-render on close so the view reflects the state left by the drawer.
                        StateHasChanged(); 
                    }),
                    SaveCallback = (async (obj) =>
                    {
                        // The save is ignored unless the callback object is the parameter dialog.
                        if(obj is not EditParametersViewDialog dialog)
                            return;

                        IParameterValueModel parameterValue = dialog.GetParameterValue();
                        // The value is stored as a save model directly on the set's parameter,
                        // which changes the BurstSet object passed in by the parent component.
                        BurstSet.GetParameter(ParameterName).Value = parameterValue.GetSaveModel();
                        await LoadParameter();
                    })
                };

                _sideBarService.OpenDrawer(sideBarOptions);
            }
            catch (Exception ex) 
            {
                // Only errors raised while building or opening the drawer are caught here; the
                // callbacks run later, outside this try block.
                _notificationService.ShowError(ex);
            }
        }
    }
}
