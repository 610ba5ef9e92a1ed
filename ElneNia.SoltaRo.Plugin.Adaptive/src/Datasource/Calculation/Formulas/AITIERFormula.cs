/*
 * Parses an axis, a dimension name, an element list, an optional expansion mode and an optional
 * order from the formula's parameters. `CreateTier` then resolves these against `AdaptiveMetadata`
 * into an `AITier` of element ids. With no elements and an expansion mode, the dimension's
 * top-level items are the starting point; otherwise each named element is looked up and added,
 * then expanded. `AddDescendantsRecurse` walks a member's subtree depth-first and serves both the
 * Descendants and Leaf modes.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas.Types;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas;

public class AITIERFormula : FormulaRequest
{
    public override string FormulaNames => "AITIER";
    public int Order { get; set; }
    public string DimensionName { get; set; } = null!;
    public List<string> Elements { get; set; } = null!;
    public AITierExpansionTypeEnum ExpansionType { get; private set; }
    public AxisTypeEnum Axis { get; set; }

    public override void ParseParameters(List<object> parameters)
    {
        if (parameters.Count < 3)
            throw new TooFewParametersException(3);

        // Axis text is matched case-insensitively against fixed aliases; unrecognised text leaves
        // `Axis` at its initial value.
        var axisParam = parameters[0]?.ToString().ToLower();
        if (axisParam == "row" || axisParam == "rows")
            Axis = AxisTypeEnum.Rows;
        else if (axisParam == "col" || axisParam == "cols" || axisParam == "column" || axisParam == "columns")
            Axis = AxisTypeEnum.Columns;
        else if (axisParam == "filter" || axisParam == "filters")
            Axis = AxisTypeEnum.Filters;
        DimensionName = parameters[1]?.ToString()!;

        // Elements come from the cell range behind `ParameterObjects[2]` read from the workbook,
        // not from the parsed `parameters` list.
        Elements = AsposeUtils.GetCellRangeValue(ParameterObjects[2], Location.Workbook);

        // A single entry holding semicolons is treated as a list, so one cell "East; West" becomes
        // ["East", "West"].
        if (Elements.Count == 1 && Elements.First().Contains(";"))
        {
            Elements = Elements.First().Split(';').Select(x => x.Trim()).ToList();
        }

        // With no fourth parameter the text is "none". That and any unrecognised text leave
        // `ExpansionType` unchanged from its initial value.
        var exp = parameters.Count >= 4 ? parameters[3]?.ToString().ToLower() : "none";
        if (exp == "children")
            ExpansionType = AITierExpansionTypeEnum.Children;
        else if (exp == "descendants")
            ExpansionType = AITierExpansionTypeEnum.Descendants;
        else if (exp == "leaf")
            ExpansionType = AITierExpansionTypeEnum.Leaf;

        // A missing fifth parameter parses as "0"; text that does not parse leaves `Order`
        // unchanged.
        if (Int32.TryParse(parameters.Count >= 5 ? parameters[4]?.ToString() : "0", out var order))
            Order = order;

        CheckForMissingParamAndThrowException("Dimension Name", DimensionName);
        // An empty element list is allowed only alongside an expansion mode, because then the
        // dimension's own items are expanded instead.
        if (ExpansionType == AITierExpansionTypeEnum.None && !Elements.Any())
            throw new Exception($"No elements supplied for dimension '{DimensionName}'");
    }

    public override void Evaluate()
    {
        SetValue($"{DimensionName} ({ExpansionType}): [{String.Join(",", Elements)}]");
    }

    public AITier CreateTier(AdaptiveMetadata metadata)
    {
        // An unknown dimension name throws before any tier is built.
        var dimension = metadata.GetDimension(DimensionName);
        if (dimension == null)
            throw new Exception($"Missing dimension '{DimensionName}'");

        var tier = new AITier(dimension.EntityType, dimension.EntityId);

        // Empty elements with no expansion mode fall through to the named-element loop below,
        // which then adds nothing.
        if (Elements.Count == 0 && ExpansionType != AITierExpansionTypeEnum.None)
        {
            if (ExpansionType == AITierExpansionTypeEnum.Children)
            {
                // Children mode without names adds just the dimension's top-level items, one level
                // deep.
                foreach (var element in dimension.Items)
                {
                    var aocElement = new Element((int)element.Id, dimension.EntityType, dimension.EntityId, element.IsUncategorized);
                    tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
                }
            }
            else if (ExpansionType == AITierExpansionTypeEnum.Descendants)
            {
                // Each top-level item is added before its subtree, so ids come out in pre-order.
                foreach (var element in dimension.Items)
                {
                    var aocElement = new Element((int)element.Id, dimension.EntityType, dimension.EntityId, element.IsUncategorized);
                    tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
                    AddDescendantsRecurse(metadata, tier, dimension, element, false);
                }
            }
            else if (ExpansionType == AITierExpansionTypeEnum.Leaf)
            {
                foreach (var element in dimension.Items)
                {
                    // Leaf mode adds only members without children; a top-level member that is
                    // itself a leaf is added directly.
                    if (!element.HasChildren())
                    {
                        var aocElement = new Element((int)element.Id, dimension.EntityType, dimension.EntityId, element.IsUncategorized);
                        tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
                    }
                    // The walk runs for every top-level item, whether or not that item itself was
                    // added.
                    AddDescendantsRecurse(metadata, tier, dimension, element, true);
                }
            }
        }
        else
        {
            foreach (var elementName in Elements)
            {
                var element = dimension.GetElementByName(elementName);
                // One unknown name aborts the whole tier rather than being skipped.
                if (element == null) throw new Exception($"Missing element '{elementName}' in dimension '{DimensionName}'");

                // The named element is added in every mode except Leaf; in Leaf mode it is added
                // only when it has no children.
                if (ExpansionType != AITierExpansionTypeEnum.Leaf || (ExpansionType == AITierExpansionTypeEnum.Leaf && !element.HasChildren()))
                {
                    var aocElement = new Element((int)element.Id, dimension.EntityType, dimension.EntityId, element.IsUncategorized);
                    tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
                }

                if (ExpansionType == AITierExpansionTypeEnum.Children)
                {
                    // Children mode adds only the direct children, placed right after their
                    // parent.
                    foreach (var child in element.Items)
                    {
                        var aocElement = new Element((int)child.Id, dimension.EntityType, dimension.EntityId, child.IsUncategorized);
                        tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
                    }
                }
                else if (ExpansionType == AITierExpansionTypeEnum.Descendants)
                {
                    AddDescendantsRecurse(metadata, tier, dimension, element, false);
                }
                else if (ExpansionType == AITierExpansionTypeEnum.Leaf)
                {
                    AddDescendantsRecurse(metadata, tier, dimension, element, true);
                }
            }
        }

        return tier;
    }

    /// <summary>
    /// Visits the parent's subtree depth-first, adding each child before that child's own
    /// descendants. Nothing here checks whether a member is already in the tier, so overlapping
    /// named elements reach the same members again.
    /// </summary>
    private void AddDescendantsRecurse(AdaptiveMetadata metadata, AITier tier, AdaptiveDimension dimension, AdaptiveMember parent, bool leafOnly)
    {
        foreach (var child in parent.Items)
        {
            // In leaf mode a child that has children is not added, but the walk still descends
            // through it. For A → B → {C, D}, starting from A adds only C and D.
            if (!leafOnly || (leafOnly && !child.HasChildren()))
            {
                var aocElement = new Element((int)child.Id, dimension.EntityType, dimension.EntityId, child.IsUncategorized);
                tier.AddElement(new AIElement(aocElement.GetIdForRequest(metadata), aocElement.IsUncategorized));
            }

            AddDescendantsRecurse(metadata, tier, dimension, child, leafOnly);
        }
    }
}
