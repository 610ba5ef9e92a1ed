using System.Collections.Generic;
using ElneNia.Toolkit.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;

/// <summary>
/// Maps temporary rollup IDs back to the member names they stand for, per dimension, so that
/// spreadsheet output can be relabelled.
/// </summary>
public class CustomRollupMappings{
    private readonly Dictionary<string, Dictionary<string, string>> _rollupMappings;
    /// <summary>
    /// For some reason, when a custom rollup subset is used for a post-processing rule, the subset weighting override
    /// is not honoured, and the all-level default rollup operator for the hierarchy is used instead.
    /// To work around this, we create custom rollups in TM1, for the purpose of allowing the configured subset weighting override
    /// to be honoured.
    /// _rollupMappings is a dictionary containing dictionaries.
    /// It is keyed with a dimension name. Its values are dictionaries.
    /// These inner dictionaries use temporary rollup IDs for their keys, with fully qualified, 'custom rollup' member names as values
    /// For example, if the fully qualified 'custom rollup' member name is [account].[account].[rb001] add,
    /// the dictionary will map [account].[account].[tmp_rb001_add] to [account].[account].[rb001] add
    /// </summary>
    private readonly CaseAndSpaceInsensitiveComparer _comparer = new();

    public CustomRollupMappings()
    {
        // The outer dictionary and every inner one share this comparer, so both dimension names
        // and rollup IDs match regardless of case and spacing.
        _rollupMappings = new(_comparer);
    }

    public void AddRollupMapping(string dimensionName, string temporaryRollupId, string referencedName){
        if (!_rollupMappings.ContainsKey(dimensionName))
            _rollupMappings.Add(dimensionName, new Dictionary<string, string>(_comparer));
        // Re-adding an existing temporary ID overwrites its referenced name instead of throwing,
        // so later calls win.
        if (!_rollupMappings[dimensionName].ContainsKey(temporaryRollupId))
            _rollupMappings[dimensionName].Add(temporaryRollupId, referencedName);
        else
            _rollupMappings[dimensionName][temporaryRollupId] = referencedName;
    }

    public string? GetRollupMapping(string dimensionName, string temporaryRollupId)
    {
        // Returns null both when the dimension is unknown and when the ID is unknown within it.
        if (_rollupMappings.ContainsKey(dimensionName) && _rollupMappings[dimensionName].ContainsKey(temporaryRollupId))
            return _rollupMappings[dimensionName][temporaryRollupId];
        return null;
    }

    public void PopulateFromBackReference(Dictionary<string, Dictionary<string, string>> reverseMapping)
    {
        foreach (var dimensionAndChildren in reverseMapping)
        {
            foreach (var childAndParent in dimensionAndChildren.Value)
            {
                // The reverse mapping's inner keys become values and its values become keys. If
                // two children name the same parent, the last one read wins.
                AddRollupMapping(dimensionAndChildren.Key, childAndParent.Value, childAndParent.Key);
            }
        }
    }

    public Dictionary<string, string> GetMunMappings()
    {
        // This dictionary uses the default ordinal comparer, unlike _rollupMappings, so the
        // returned keys match case and spacing exactly.
        var mappingDict = new Dictionary<string, string>();
        foreach (var dimensionAndChildren in _rollupMappings)
        {
            var dimension = dimensionAndChildren.Key;
            foreach (var childAndParent in dimensionAndChildren.Value)
            {
                // Keys are wrapped as [dim].[dim].[key], so the inner values are expected to be
                // bare member names, not fully qualified ones. Dictionary.Add throws if two
                // wrapped keys collide in this ordinal dictionary.
                mappingDict.Add($"[{dimension}].[{dimension}].[{childAndParent.Key}]", $"[{dimension}].[{dimension}].[{childAndParent.Value}]");
            }
        }

        return mappingDict;
    }
}
