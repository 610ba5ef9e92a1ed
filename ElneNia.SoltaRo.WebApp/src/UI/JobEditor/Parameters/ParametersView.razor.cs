/*
 * Shows and edits a job's parameters as a Blazor component with a hand-built render tree: a
 * toolbar button to add a parameter, and a tree list with name, mode and description columns. Each
 * row can open an editing drawer or delete its parameter. Parameters is a list copied from Job,
 * rebuilt when the parent sets parameters and after each add or delete. Edits made in the drawer
 * are written straight onto the selected JobParameterModel, and the parent is then told through
 * OnBurstParametersChanged. Failures are shown as error notifications rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.Common;
using ElneNia.SoltaRo.WebApp.UI.Dialogs;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.Utils;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Parameters
{
    public class ParametersView : ComponentBase
    {
        /// <summary>
        /// Holds the editor state for the job; only its pill cache key is touched here, and only
        /// after a delete.
        /// </summary>
        [Parameter]
        public JobEditItem JobEditItem { get; set; }
        
        /// <summary>
        /// The job whose parameters are listed; every read and every add or delete goes through it.
        /// </summary>
        [Parameter]
        public JobModelRw Job { get; set; }

        [Parameter]
        public bool IsDataCollection { get; set; }

        /// <summary>
        /// Raised with no value after a drawer save and from OnOkCallback, so the parent can react
        /// to changed parameters.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnBurstParametersChanged { get; set; }
        
        [Inject]
        private IVariableService _variableService { get; set; }
        
        [Inject]
        private IUserNotifyService _notificationService { get; set; }

        [Inject]
        private ISideBarService _sideBarService { get; set; }
        
        [Inject]
        private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
        
        /// <summary>
        /// A copy made with ToList from Job.GetJobParameters, so it has to be rebuilt after any add
        /// or delete or the tree list shows stale rows.
        /// </summary>
        public List<JobParameterModel> Parameters { get; set; }

        /// <summary>
        /// Wraps the whole section in an Error component; the sequence numbers used in this and the
        /// other builder methods are fixed literals so Blazor's diff can match frames between
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
            {
                errorBuilder.OpenComponent<ComponentSection>(2);
                errorBuilder.AddComponentParameter(3, "Class", "Job-parameters-editor");
                errorBuilder.AddComponentParameter(4, "Title", "Parameter Configuration");
                errorBuilder.AddAttribute(5, "ChildContent", (RenderFragment)BuildSectionContent);
                errorBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildSectionContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikToolBar>(6);
            builder.AddComponentParameter(7, "Class", "burst-toolbar");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(toolBarBuilder =>
            {
                toolBarBuilder.OpenComponent<ToolBarButton>(9);
                toolBarBuilder.AddComponentParameter(10, "Icon", (object)"fa far fa-plus");
                toolBarBuilder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddParameter));
                toolBarBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddContent(13, "Add Parameter");
                }));
                toolBarBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // The tree list binds to the current Parameters list and takes its column layout from
            // BuildColumns.
            builder.OpenComponent<TelerikTreeList<JobParameterModel>>(15);
            builder.AddComponentParameter(16, "Data", Parameters);
            builder.AddComponentParameter(17, "Class", "property-grid");
            // An empty fragment, so the tree list's own toolbar area shows nothing; adding is
            // handled by the toolbar above.
            builder.AddAttribute(18, "TreeListToolBarTemplate", (RenderFragment)(toolBarBuilder => { }));
            builder.AddAttribute(19, "TreeListColumns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TreeListColumn>(20);
            builder.AddComponentParameter(21, "Editable", false);
            builder.AddComponentParameter(22, "Field", "Name");
            builder.AddComponentParameter(23, "Width", "200px");
            // The template receives the row as object and casts it back to JobParameterModel to
            // read its name.
            builder.AddAttribute(24, "Template", (RenderFragment<object>)(context => templateBuilder =>
            {
                templateBuilder.OpenElement(25, "div");
                templateBuilder.AddAttribute(26, "class", "option");
                templateBuilder.AddContent(27, (context as JobParameterModel).Name);
                templateBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<TreeListColumn>(29);
            builder.AddComponentParameter(30, "Editable", false);
            builder.AddComponentParameter(31, "Title", "Mode");
            builder.AddComponentParameter(32, "Field", "OverrideValue");
            builder.AddComponentParameter(33, "Width", "300px");
            // Shows the parameter's mode both as text and as its tooltip; clicking the text opens
            // the same drawer as the pencil button.
            builder.AddAttribute(34, "Template", (RenderFragment<object>)(context => templateBuilder =>
            {
                var parameter = context as JobParameterModel;
                templateBuilder.OpenElement(35, "div");
                templateBuilder.AddAttribute(36, "class", "value-container");
                templateBuilder.OpenElement(37, "div");
                templateBuilder.AddAttribute(38, "class", "value-content");
                templateBuilder.OpenElement(39, "span");
                templateBuilder.AddAttribute(40, "class", "value-text");
                templateBuilder.AddAttribute(41, "title", parameter?.GetMode());
                templateBuilder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditParameter(parameter)));
                templateBuilder.AddContent(43, parameter?.GetMode());
                templateBuilder.CloseElement();
                templateBuilder.CloseElement();
                templateBuilder.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<TreeListColumn>(45);
            builder.AddComponentParameter(46, "Editable", false);
            builder.AddComponentParameter(47, "Title", "Description");
            builder.AddComponentParameter(48, "Field", "OverrideValue");
            // Each row gets a description view and two buttons: the view and the pencil open the
            // edit drawer, and the trash button asks before deleting.
            builder.AddAttribute(49, "Template", (RenderFragment<object>)(context => templateBuilder =>
            {
                var parameter = context as JobParameterModel;
                templateBuilder.OpenElement(50, "div");
                templateBuilder.AddAttribute(51, "class", "value-container");
                templateBuilder.OpenElement(52, "div");
                templateBuilder.AddAttribute(53, "class", "value-content");
                templateBuilder.OpenComponent<ParameterDescriptionView>(54);
                templateBuilder.AddComponentParameter(55, "ParameterModel", parameter);
                templateBuilder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditParameter(parameter)));
                templateBuilder.CloseComponent();
                templateBuilder.CloseElement();
                templateBuilder.OpenElement(58, "div");
                templateBuilder.AddAttribute(59, "class", "value-commands");
                templateBuilder.OpenComponent<TelerikButton>(60);
                templateBuilder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditParameter(parameter)));
                templateBuilder.AddComponentParameter(62, "Icon", (object)"far fa-pencil");
                templateBuilder.CloseComponent();
                templateBuilder.OpenComponent<TelerikButton>(64);
                templateBuilder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteParameter(parameter)));
                templateBuilder.AddComponentParameter(66, "Icon", (object)"far fa-trash");
                templateBuilder.CloseComponent();
                templateBuilder.CloseElement();
                templateBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }
        
        /// <summary>
        /// Runs whenever the parent supplies parameters, so the list is rebuilt from Job each time;
        /// if reading fails, the error is shown and Parameters keeps its previous value, which is
        /// null on the first render.
        /// </summary>
        protected override void OnParametersSet()
        {
            try
            {
                Parameters = Job.GetJobParameters().ToList();
                
                base.OnParametersSet();
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }
        
        /// <summary>
        /// Asks for a name, adds it to the job, then rebuilds the list and re-renders;
        /// StateHasChanged is called so the new row shows up.
        /// </summary>
        private async Task OnAddParameter()
        {
            try
            {
                var name = await _notificationService.ShowPrompt("Add Parameter", "Enter Parameter Name");

                // An empty or null answer, for example when the prompt is cancelled, leaves the
                // job unchanged.
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                Job.AddJobParameter(name);

                Parameters = Job.GetJobParameters().ToList();
                
                StateHasChanged();
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }
        
        /// <summary>
        /// Deletes only after the user confirms, matching the parameter by name rather than by
        /// object.
        /// </summary>
        private async Task OnDeleteParameter(JobParameterModel parameter)
        {
            try
            {
                var confirm = await _notificationService.ShowConfirm("Delete Parameter", $"Are you sure you want to delete the parameter '{parameter.Name}'?");

                if (!confirm)
                {
                    return;
                }

                // The variable service is handed to the job along with the name, so the delete can
                // work with variables as well as the parameter list.
                Job.DeleteJobParameter(_variableService, parameter.Name);

                // Skipped when no JobEditItem was supplied; the list is still rebuilt and
                // re-rendered either way.
                this.JobEditItem?.ResetPillCacheKey();
                
                Parameters = Job.GetJobParameters().ToList();
                
                StateHasChanged();
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }

        /// <summary>
        /// Opens the EditParametersViewDialog in a side drawer, passing the full parameter list and
        /// the selected model as component parameters.
        /// </summary>
        private void OnEditParameter(JobParameterModel parameter)
        {
            try
            {
                var sideBarOptions = new SideBarOptions
                {
                    ComponentType = typeof(EditParametersViewDialog),
                    Parameters = new Dictionary<string, object>
                    {
                        ["ParameterList"] = Parameters,
                        ["ParameterModel"] = parameter
                    },
                    Title = $"Edit {parameter.Name}",
                    ShowSave = true,
                    CloseCallback = () => StateHasChanged(),
                    SaveCallback = async (obj) =>
                    {
                        // The save callback gets the dialog instance; if it is a different type,
                        // nothing is changed and the parent is not notified.
                        var dialog = obj as EditParametersViewDialog;
                        if (dialog == null) return;

                        // The values are copied onto the same object that Parameters holds, so the
                        // list does not need rebuilding after a save.
                        parameter.AllowForBursting = dialog.AllowForBursting;
                        // CollateWorksheets can only be true in Page mode, where the dialog offers it.
                        // Picking another mode clears it even if the checkbox was left ticked.
                        parameter.CollateWorksheets = dialog.SelectedReplicationType == ReplicationModeType.Page && dialog.CollateWorksheets;
                        parameter.ReplicationMode = dialog.SelectedReplicationType;
                        // The new value comes from the dialog's own GetParameterValue.
                        parameter.Value = dialog.GetParameterValue();
                        
                        
                        // Runs only after all fields have been copied, so the parent sees the
                        // finished edit.
                        await OnBurstParametersChanged.InvokeAsync();
                    }
                };
                
                _sideBarService.OpenDrawer(sideBarOptions);
            }
            catch (Exception exception)
            {
                _notificationService.ShowError(exception);
            }
        }
        /// <summary>
        /// Raises OnBurstParametersChanged without waiting for the returned task.
        /// </summary>
        public void OnOkCallback()
        {
            OnBurstParametersChanged.InvokeAsync();
        }
        
        /// <summary>
        /// Builds display text for a parameter by asking its value for a description through the
        /// plugin service host.
        /// </summary>
        private async Task<string> GetParamText(JobParameterModel parameter)
        {
            var description = await parameter?.Value.GetDescription(this._pluginServiceProviderHost);
            var paramText = description ?? "not specified...";

            // Treats an empty description the same as a missing one, so both become "not
            // specified...".
            paramText = string.IsNullOrEmpty(paramText) ? "not specified..." : paramText;

            return paramText;
        }
    }
}
