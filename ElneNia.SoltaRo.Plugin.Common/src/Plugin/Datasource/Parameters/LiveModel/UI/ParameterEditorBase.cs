using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI
{
    /// <summary>
    /// Base component that any parameter editing component should inherit from, as it ensures the correct properties are setup for binding
    /// and if inheriting from IDataTransformEditor, its function will be run for every single parameter collected, allowing it to dynamically change
    /// the IParameterValueModel it is presented with for the cross product
    /// </summary>
    public abstract class ParameterEditorBase : ComponentBase
    {
        /// <summary>
        /// The injected services are shared by all editors so derived components do not each
        /// declare them.
        /// </summary>
        [Inject]
        public ILogger Logger { get; set; }

        [Inject]
        public ICWHarLoggingFactory HarLoggingFactory { get; set; }

        [Inject]
        public IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost { get; set; }

        [Inject]
        public IDatasourceRepositoryService StoredConnectionService { get; set; }

        [Inject]
        public IUserNotifyService NotificationService { get; set; }

		/// <summary>
		/// Current value handed in by the host; the editor returns its edited result through
		/// GetParameterValueModel.
		/// </summary>
		[Parameter]
		public IParameterValueModel ParameterValue { get; set; }

        [Parameter]
        public string ParameterName { get; set; }

        /// <summary>
        /// The other parameters of the job, available to editors that refer to them.
        /// </summary>
        [Parameter]
        public IEnumerable<IParameterValue> ParameterList { get; set; }

        /// <summary>
        /// Called by the host to read back the value the user edited.
        /// </summary>
        public abstract IParameterValueModel GetParameterValueModel();
    }
}
