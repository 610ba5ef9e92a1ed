/*
 * Resolves to a timestamp formatted with a custom format string. For distribution the time comes
 * from the running job's Now, while contribution uses the machine's current local time. GetValue
 * returns whatever the last processing step stored. The description previews the current time in
 * the format, and the format counts as configured only if formatting the current time with it
 * succeeds.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
    public class VariableCodeTimestamp: BaseVariableCode
    {
        private string _value = string.Empty;


        public override string SerializedName
        {
            get
            {
                return nameof(VariableCodeTimestamp);
            }
        }

        public override string GetDisplayName()
        {
            return "Timestamp";
        }

        public override string GetComponentViewType()
        {
            return "VariableTimeStampEditorView";
        }

        public string Format { get; set; }

        public override string GetDescription()
        {
            if (string.IsNullOrEmpty(Format))
            {
                return "Select Timestamp";
            }
            else
            {
                try
                {
                    var now = DateTime.Now;

                    return now.ToString(this.Format);
                }
                catch (Exception)
                {
                    // An invalid format throws FormatException, so the raw format string is shown
                    // instead and the editor still has text to display.
                    return this.Format;
                }
            }
        }

        public override bool GetIsConfigured()
        {
            if(string.IsNullOrEmpty(Format))
            {
                return false;
            }
            else
            {
                try
                {
                    var now = DateTime.Now;

                    // The formatted output is discarded; this call only tests that the format is
                    // valid.
                    string output = now.ToString(this.Format);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public override string GetValue()
        {
            return this._value;
        }

        public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
        {
            try
            {
                // A format that throws leaves the previous value in place, which is the empty
                // string on first use; an empty Format makes ToString use the general date and
                // time pattern.
                this._value = runtimeJob.Now.ToString(this.Format);
            }
            catch (Exception)
            {
            }
        }

        public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
        {
            try
            {
                // Uses the local clock at call time rather than a job time, with the same failure
                // handling as distribution.
                this._value = DateTime.Now.ToString(this.Format);
            }
            catch (Exception)
            {
            }
        }
    }
}
