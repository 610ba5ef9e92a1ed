using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Variables
{
    /// <summary>
    /// Base class for the Variables Editor component.
    /// </summary>
    public abstract class VariableEditorBase : ComponentBase
    {
        /// <summary>
        /// Gets the variable specification from the editor controls.
        /// When overridden in a derived class, implementation will return the variable specification from the active editor.
        /// </summary>
        public abstract IVariableCode GetVariableSpec();
        #region Blazor Snippets

        /// <summary>
        /// Gets or sets the variable.
        /// </summary>
        /// <value>
        /// The variable.
        /// </value>
        [Parameter]
        public IVariableCode VariableCode { get; set; }

        /// <summary>
        /// Gets a list of parameter names.
        /// </summary>
        public IEnumerable<string> ParameterNames { get => Job.GetJobParameterNames(); }

        /// <summary>
        /// Gets or sets the job.
        /// </summary>
        /// <value>
        /// The active job.
        /// </value>
        [Parameter]
        public JobModelRw Job { get; set; }
        #endregion
    }
}
