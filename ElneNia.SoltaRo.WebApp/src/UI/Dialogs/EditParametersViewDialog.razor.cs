using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;

namespace ElneNia.SoltaRo.WebApp.UI.Dialogs
{
    public partial class EditParametersViewDialog : ComponentBase, ISideBarHelp
    {

        #region Dependency Injection

        /// <summary>
        /// This provides the stored connections used to hide parameter types whose required data
        /// source connection type has no instance.
        /// </summary>
        [Inject] private IDatasourceRepositoryService _storedConnectionService { get; set; } = default!;
        [Inject] private IUserNotifyService _notificationService { get; set; } = default!;

        #endregion

        #region Sidebar Help

        public string DocumentationTitle
        {
            get
            {
                return "SoltaRo Parameters provide the capabilities needed to support dynamic reporting requirements. A parameter must first be defined before it can be used in a job.";
            }
        }

        public string DocumentationUrl
        {
            get
            {
                // No documentation link is offered for this dialog.
                return "";
            }
        }

        public string Documentation
        {
            get
            {
                return "After selecting a parameter type from the dropdown list the user is prompted to enter any relevant information. The parameter definition can be tested here before closing the sidebar.";
            }
        }

        #endregion

        #region Parameters

        /// <summary>
        /// The dialog dereferences ParameterModel.Value during initialization and on each render,
        /// so both ParameterModel and its Value must be non-null.
        /// </summary>
        [Parameter] public IParameterValue ParameterModel { get; set; }
        [Parameter] public IEnumerable<IParameterValue> ParameterList { get; set; }

        #endregion

        #region Properties

        public List<PluginParameterInfo> ParameterTypeList { get; set; }
        private List<PluginParameterInfo> _pluginParameterInfos;
        /// <summary>
        /// Gets or sets the parameter editor that is used to define the parameter model
        /// </summary>
        public DynamicComponent ParameterEditor { get; set; }
        /// <summary>
        /// The selected parameter editor type
        /// </summary>
        private Type _selectedType = typeof(ParameterEditorNoneView);
        /// <summary>
        /// Indicates whether the component is on the job parameters screen
        /// </summary>
        public bool IsParametersScreen => ParameterModel is JobParameterModel;
        /// <summary>
        /// Indicates whether the selected parameter is a repeater
        /// </summary>
        public bool IsRepeaterSelected { get; set;  }
        /// <summary>
        /// Gets all the valid replication options
        /// </summary>
        public List<ReplicationModeModel> ReplicationTypes { get; } = new List<ReplicationModeModel>()
        {
            new ReplicationModeModel() { Text = "One report per item", Value = ReplicationModeType.Report },
            new ReplicationModeModel() { Text = "One page per item", Value = ReplicationModeType.Page }
        };
        /// <summary>
        /// Gets or sets the selected replication type
        /// </summary>
        public ReplicationModeType SelectedReplicationType { get; set; }
        /// <summary>
        /// Indicates whether the collate option is to be displayed
        /// </summary>
        public bool CollationEnabled
        {
            get
            {
                // The collate checkbox is enabled only in Page mode. CollateWorksheets keeps its
                // value while it is disabled.
                return SelectedReplicationType == ReplicationModeType.Page;
            }
        }
        /// <summary>
        /// Gets or sets whether to collate worksheets
        /// </summary>
        public bool CollateWorksheets { get; set; }
        /// <summary>
        /// Gets or sets whether allow parameter to be used for burst set
        /// </summary>
        public bool AllowForBursting { get; set; }
        /// <summary>
        /// Gets the dynamic parameters to be injected into the dialog
        /// </summary>
        public Dictionary<string, object> DynamicParameters => new Dictionary<string, object>() { { "ParameterList", ParameterList }, { "ParameterValue", ParameterModel.Value }, { "ParameterName", ParameterModel.Name } };

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the component is initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            try
            {
                // get plugin parameter configuration info
                _pluginParameterInfos = PluginFactoryService.GetPluginParameterInfos();

                // move none option to the front
                var noneParameterInfo = _pluginParameterInfos.FirstOrDefault(x => x.ParameterName == "None");
                // Remove and Insert together put the "None" entry first in the dropdown. If no
                // entry is named "None", FirstOrDefault yields null, Remove finds nothing, and a
                // null entry is still inserted at index 0.
                _pluginParameterInfos.Remove(noneParameterInfo);
                _pluginParameterInfos.Insert(0, noneParameterInfo);

                // load existing job parameters
                if (ParameterModel is JobParameterModel jobParameterModel)
                {
                    AllowForBursting = jobParameterModel.AllowForBursting;
                    CollateWorksheets = jobParameterModel.CollateWorksheets;
                    SelectedReplicationType = jobParameterModel.ReplicationMode;
                }

                // get the editor type for the parameter model
                var parameterEditorInfo = _pluginParameterInfos.FirstOrDefault(x => x.ParameterType == ParameterModel.Value.GetType())?.ParameterEditorType;
                // The editor is preselected only when a plugin's ParameterType exactly matches the
                // runtime type of the stored value. Otherwise the initial ParameterEditorNoneView
                // stays selected.
                if(parameterEditorInfo != null)
                {
                    // This runs after the job settings are copied, so a repeater editor overrides
                    // the stored replication mode with Page.
                    OnParameterTypeChanged(parameterEditorInfo);
                }

                // get a list of the currently defined data source connections
                var datasourceConnections = _storedConnectionService.GetConnections(true);

                // get a list of plugin parameter configuration info
                ParameterTypeList = _pluginParameterInfos
                    .Where(x =>
                        x.DatasourceConnectionType == null 
                        || parameterEditorInfo == x.ParameterEditorType
                        || datasourceConnections.Any(y => x.DatasourceConnectionType.IsInstanceOfType(y) == true)
                    )
                    .Where(x => IsParametersScreen || (!x.IsRepeater && !IsParametersScreen))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure during initialization is reported to the user rather than rethrown.
                // ParameterTypeList can then stay null, and the markup enumerates it.
                _notificationService.ShowError(ex);
            }
        }
        /// <summary>
        /// Occurs when the selected parameter type is changed
        /// </summary>
        /// <param name="type">The selected type</param>
        private void OnParameterTypeChanged(Type type)
        {
            _selectedType = type;
            var parameterInfo = _pluginParameterInfos.FirstOrDefault(x => x.ParameterEditorType == _selectedType);
            if(parameterInfo != null && parameterInfo.IsRepeater == true)
            {
                // Repeater parameters always replicate per page. The markup hides the replication
                // choice while a repeater is selected, so this value cannot be changed afterwards.
                SelectedReplicationType = ReplicationModeType.Page;
                IsRepeaterSelected = true;
            }
            else
            {
                IsRepeaterSelected = false;
            }
        }
        /// <summary>
        /// Gets the updated model from the parameter editor component
        /// </summary>
        /// <returns></returns>
        public IParameterValueModel GetParameterValue()
        {
            // This returns null when no editor is rendered or the rendered component does not
            // derive from ParameterEditorBase. In both cases the caller gets a NoneValueModel
            // instead.
            var parameterEditorValueModel = (ParameterEditor?.Instance as ParameterEditorBase)?.GetParameterValueModel();
            return parameterEditorValueModel ?? new NoneValueModel();
        }

        #endregion

        #region Models

        /// <summary>
        /// Represents a replication option shown to the user
        /// </summary>
        public class ReplicationModeModel
        {
            public string Text { get; set; }
            public ReplicationModeType Value { get; set; }
        }

        #endregion
    }
}
