/*
 * A serializable variable with two processing paths. ProcessForDistribution gets the runtime job,
 * report, worksheet and a StreamFactory, while ProcessForContribution gets an
 * IDataCollectionVariableInfo; its value is then read as a string or as a stream.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;
using System.IO;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Variables
{
    public interface IVariableCode : ISerializableType
    {
        string VariableType { get; }
        bool IsConfigured { get; }
        /// <summary>
        /// ReplacementKey is the only property with a setter here.
        /// </summary>
        string ReplacementKey { get; set; }
        string Description { get; }

        string GetDisplayName();
        string GetComponentViewType();
        string GetDescription();
        bool GetIsConfigured();
        string ToHtmlPill();
        string ToJsonStringForHTML();
        string Serialize();
        void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory);
        void ProcessForContribution(IDataCollectionVariableInfo variableInfo);
        string GetValue();
        Stream GetStream();
    }
}
