/*
 * Resolves to the display text of a named job parameter. ProcessForDistribution finds the
 * parameter in the running job, turns its Displays into one string and stores it for GetValue to
 * return. The other members give the editor view, the display name, and a description that prompts
 * for a parameter until one is set.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using System;
using System.Linq;
using static ElneNia.Utils.Static.LinqExtensions.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
    public class VariableCodeParameter : BaseVariableCode
    {
        /// <summary>
        /// Stays empty until ProcessForDistribution runs, so reading the value earlier gives an
        /// empty string.
        /// </summary>
        private string _value = string.Empty;

        public override string SerializedName
        {
            get
            {
                return nameof(VariableCodeParameter);
            }
        }

        public override string GetDisplayName()
        {
            return "Parameter";
        }

        public override string GetComponentViewType()
        {
            return "VariableParameterEditorView";
        }

        public string Parameter { get; set; }

        public override string GetDescription()
        {
            if (string.IsNullOrEmpty(Parameter))
            {
                return "Select Parameter";
            }
            else
            {
                return this.Parameter;
            }
        }

        public override bool GetIsConfigured()
        {
            // Only the presence of a name is checked; whether the job actually has such a
            // parameter is learned only at processing time.
            return !string.IsNullOrEmpty(Parameter);
        }

        public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
        {
            throw new System.NotImplementedException();
        }

        public override string GetValue()
        {
            return this._value;
        }

        public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
        {
            // The first parameter with exactly this name is used, and its Displays are made into
            // one string with ", " passed as the delimiter. If no parameter matches or it has no
            // Displays, the null-conditional chain stores null instead of throwing.
            _value = runtimeJob.Parameters.FirstOrDefault(x => x.Name == this.Parameter)?.Displays?.ToDelimitedList(", ");
        }
    }
}
