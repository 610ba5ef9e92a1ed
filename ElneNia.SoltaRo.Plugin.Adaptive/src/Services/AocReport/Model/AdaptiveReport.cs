using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using Newtonsoft.Json;
using ElneNia.Utils.Static;
using static ElneNia.Utils.Static.XmlExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

/// <summary>
/// A single spec from the xml, it has a reference to the design sheets it contains
/// </summary>
public class AdaptiveReport
{
    private readonly string _originalSpec;
    private readonly List<string> _possibleSheetSpecs;
    public int RoundTo { get; set; }
    public DateTime ReportDate { get; set; }
    public bool DisplayZeroForBlank { get; set; }
    public bool ZeroSuppressRows { get; set; }
    public bool ZeroSuppressCols { get; set; }
    public List<Element> WorkbookFilters { get; protected set; }

    public List<DesignSheetInfo> DesignSheets { get; } = new();

    private readonly XmlDocument doc = new XmlDocument { XmlResolver = null };

    /// <summary>
    /// Constructor reads all values from XML spec input. At this time it does not resolve the MetaData at runtime.
    /// </summary>
    public AdaptiveReport(string specXml, List<string> possibleSheetSpecs, IStratumMapService stratumMapService,
        IRelativeStartDate relativeStartDateOptions = null)
    {
        _originalSpec = specXml;
        _possibleSheetSpecs = possibleSheetSpecs;
        doc.LoadXml(specXml);
        var showQueryNode = doc.DocumentElement;
        // Without a reportDate this is DateTime.MinValue; the relative start option can then shift
        // it.
        ReportDate = showQueryNode.Select("//reportDate", DateTime.MinValue);
        ReportDate = relativeStartDateOptions != null ? relativeStartDateOptions.GetDate(ReportDate) : ReportDate;
        // -1 means no rounding option was given.
        RoundTo = showQueryNode.Select("//options/@rounding", -1);
        var suppression = showQueryNode.Select("//properties/@suppressions", 0);
        // Row vs Account, 16 vs 4 Col vs Entity, yes weird
        ZeroSuppressRows = (suppression & 0b_0000_1000) != 0 || (suppression & 0b_0000_0010) != 0;
        ZeroSuppressCols = (suppression & 0b_0001_0000) != 0 || (suppression & 0b_0000_0100) != 0;
        DisplayZeroForBlank = showQueryNode.Select("//options/@displayZeroForBlank", false);

        // Sheet ids are matched as strings, exactly as they are written.
        var designSheetIds = showQueryNode.SelectNodes("//sheets/sheet").OfType<XmlNode>()
            .Select(x => x.Select("@Id", "")).ToList();
        var criteria = Criteria.CreateInstance(
            showQueryNode.SelectSingleNode("//documentDefinitions/reportDocumentDefinition/criteria"),
            stratumMapService, ReportDate);
        WorkbookFilters = criteria != null ? criteria.AllElements : new List<Element>();

        // We can compare sheet ids to match them up, we wont look at the textual name
        foreach (var spec in _possibleSheetSpecs)
        {
            // check if xml and not found {"isMain":true}
            if (spec.Substring(0, 10).Contains("xml"))
            {
                var designXml = new XmlDocument();
                designXml.LoadXml(spec);
                var designNode = designXml.DocumentElement;
                var sheetId = designNode.Select("//Sheet/@Id", "");
                // A sheet spec without an id, or one that the main spec does not list, is skipped.
                if (string.IsNullOrEmpty(sheetId) || !designSheetIds.Contains(sheetId)) continue;
                DesignSheets.Add(new DesignSheetInfo(designNode, stratumMapService, ReportDate));
            }
        }
    }

    /// <summary>
    /// Return the main spec followed by the possible sheet specs
    /// </summary>
    public List<string> GetSpecificationsForLogging()
    {
        var refs = new List<string> { _originalSpec };
        refs.AddRange(_possibleSheetSpecs);
        return refs;
    }

    /// <summary>
    /// Gives 10 to the power RoundTo. Example: 3 gives 1000, and the default -1 gives 0.1.
    /// </summary>
    public decimal GetRoundToDivisor()
    {
        return Convert.ToDecimal(Math.Pow(10, RoundTo));
    }

    public void DumpToFileSystem(string baseDir)
    {
        var specs = GetSpecificationsForLogging();
        Directory.CreateDirectory(baseDir);
        File.WriteAllText(Path.Combine(baseDir, "spec_main.xml"), _originalSpec);
        // Index 0 is the main spec again, so it is also written as spec_0_main next to
        // spec_main.xml.
        for (var j = 0; j < specs.Count; j++)
        {
            var spec = specs[j];
            if (string.IsNullOrEmpty(spec)) continue;
            var sheetName = AocParser.GetNameFromPossibleXml(spec);
            // A null name leaves the file name ending in "_".
            File.WriteAllText(Path.Combine(baseDir, $"spec_{j}_{sheetName}.xml"), spec);
        }

        File.WriteAllText(Path.Combine(baseDir, "report.json"),
            JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
    }
}
#pragma warning restore IDE1006 // Naming Styles
