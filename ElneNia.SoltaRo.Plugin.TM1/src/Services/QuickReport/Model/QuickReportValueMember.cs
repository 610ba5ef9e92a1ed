/*
 * Records one element of a cell's dimensional address together with its bracketed qualified name.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

/// <summary>
///     Dimensional address of a single cell 
/// </summary>
public class QuickReportValueMember
{
    public QuickReportValueMember(string dimension, string hierarchy, string element)
    {
        Dimension = dimension;
        Hierarchy = hierarchy;
        Element = element;
        // Built once, and nothing outside the class can set it, so it always matches the parts,
        // e.g. Region, Region, North gives [Region].[Region].[North].
        QualifiedName = $"[{dimension}].[{hierarchy}].[{element}]";
    }

    public string Dimension { get; private set; }

    public string Hierarchy { get; private set; }

    public string Element { get; private set; }

    public string QualifiedName { get; private set; }
}
