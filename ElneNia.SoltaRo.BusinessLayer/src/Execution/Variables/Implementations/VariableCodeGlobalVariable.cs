/*
 * Resolves to the value of a named global variable. ProcessForDistribution or
 * ProcessForContribution looks the name up in the global variables of the running job or of the
 * data collection info and stores the value, and GetValue then returns it. The remaining members
 * supply display text and the editor view name, and they treat a missing name as unconfigured.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
    public class VariableCodeGlobalVariable : BaseVariableCode
    {
        /// <summary>
        /// Starts empty, so GetValue returns an empty string until a processing step has run.
        /// </summary>
        private string _value = string.Empty;

        public override string SerializedName
        {
            get
            {
                return nameof(VariableCodeGlobalVariable);
            }
        }

        public override string GetDisplayName()
        {
            return "Global Variable";
        }

        public override string GetComponentViewType()
        {
            return "VariableGlobalVariablesEditorView";
        }

        public string VariableName { get; set; }

        public override string GetDescription()
        {
            if (string.IsNullOrEmpty(VariableName))
            {
                return "Select Variable";
            }
            else
            {
                return this.VariableName;
            }
        }

        public override bool GetIsConfigured()
        {
            return !string.IsNullOrEmpty(VariableName);
        }

        public override string GetValue()
        {
            return this._value;
        }

        public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
        {
            // The first global variable whose Name equals VariableName in a case-sensitive
            // comparison wins; with no match the stored value becomes null.
            this._value = runtimeJob.GlobalVariables.FirstOrDefault(x => x.Name == this.VariableName)?.Value;
        }

        public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
        {
            // Same lookup and null result, run against the data collection's global variables
            // instead of the job's.
            this._value = variableInfo.GlobalVariables.FirstOrDefault(x => x.Name == VariableName)?.Value;
        }
    }
}
