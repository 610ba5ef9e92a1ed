/*
 * Describes one quick report axis: its hierarchies, the tuples placed on it and the sheet range
 * those tuples occupy. It also checks that each tuple has one member per hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportAxisDefinition
{
    public List<QuickReportHierarchy> Hierarchies { get; set; } = new();
    public List<QuickReportTuple> Tuples { get; set; } = new();

    public QuickReportAxisDefinition()
    {
    }

    /// <summary>
    /// Copies each parsed hierarchy's unique name and alias; Tuples stays empty here.
    /// </summary>
    public QuickReportAxisDefinition(List<Parsing.QuickReportHierarchy> axesDefinitions, QuickReportRange tuplesRange)
    {
        foreach (var hierarchy in axesDefinitions)
            Hierarchies.Add(new QuickReportHierarchy(hierarchy.HierarchyUniqueName, hierarchy.Alias));
        Range = tuplesRange;
    }

    public QuickReportRange Range { get; set; }

    public void CheckStructureValid(string axisFriendlyName = "")
    {
        if (Hierarchies == null)
            throw new Exception($"Missing {axisFriendlyName} axis dimension hierarchy information.");

        if (Tuples == null)
            throw new Exception($"Missing {axisFriendlyName} axis tuples information.");
        
        // Tuples with 2, 2 and 3 members give [2, 3] and fail. An empty tuple list gives [] and
        // fails as well.
        var distinctCountOfMembersInTuple = Tuples.Select(t => t.Members.Count).Distinct().ToList();
        if (distinctCountOfMembersInTuple.Count != 1 || Hierarchies.Count != distinctCountOfMembersInTuple[0])
            throw new Exception($"Count of all tuple members for {axisFriendlyName} axis doesn't match number of defined dimension hierarchies.");
    }
}
