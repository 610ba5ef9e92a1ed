/*
 * Copies a runtime report parameter's name and value into a read-only pair for preview display.
 */
using System.Diagnostics.CodeAnalysis;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;

public class PreviewParameter
{
    public string Name { get; }
    public string Value { get; }

    public PreviewParameter([NotNull] RuntimeReportParameterV5 runtimeParameter)
    {
        Name = runtimeParameter.Name;
        Value = runtimeParameter.Value;
    }

    /// <summary>
    /// Indents by three tabs, so Name "Region" with Value "5" prints as three tabs followed by
    /// Region=5.
    /// </summary>
    public override string ToString()
    {
        return "\t\t\t" + Name + "=" + Value;
    }
}
