/*
 * Builds a flat list of elements from the elementSet children of a criteria XML node, groups them
 * by dimension key, and turns each group into one tier. SetElements is the one place that fills
 * the list and derives the keys and the hash, so both constructors and Clone go through it.
 * GetTiers relies on the grouping that SetElements stores.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
  using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;

  public class Criteria
  {
    /// <summary>
    /// Returns null for a missing node and also for a node whose element sets yield no elements, so
    /// a returned criteria always has at least one element.
    /// </summary>
    public static Criteria? CreateInstance(XmlNode node, IStratumMapService stratumMapService, DateTime reportDate)
    {
      if (node == null) { return null; }

      var criteria = new Criteria(node, stratumMapService, reportDate);

      if (criteria.AllElements.Count == 0) { return null; }

      return criteria;
    }

    public List<Element> AllElements { get; private set; }
    public List<string> DimensionKeys { get; private set; }
    public string DimensionHash { get; private set; }

    private IEnumerable<IGrouping<string, Element>> _dimensionGroups;

    public Criteria(XmlNode node, IStratumMapService stratumMapService, DateTime reportDate)
    {
      var elements = node.SelectNodes("elementSet").OfType<XmlNode>().Select(x => new ElementSet(x, stratumMapService, reportDate)).SelectMany(x => x.Elements).ToList();
      SetElements(elements);
    }

    public Criteria()
    {

    }

    public void SetElements(List<Element> elements)
    {
      AllElements = elements.ToList();
      // GroupBy is deferred, so this grouping is evaluated against AllElements each time GetTiers
      // runs and elements replaced by SwapElement show up there, while DimensionKeys and
      // DimensionHash keep the values computed in this method.
      _dimensionGroups = AllElements.GroupBy(x => x.DimensionKey);
      DimensionKeys = _dimensionGroups.Select(x => x.Key).ToList();
      // Sorting makes the hash independent of element order: keys B and A give "A|B".
      DimensionHash = string.Join("|", this.DimensionKeys.OrderBy(x => x));
    }

    public void SwapElement(Element newElement)
    {
      // Matches on entity type and entity id, replaces only the first match in place, and throws
      // when nothing matches.
      var i = this.AllElements.FindIndex(x => x.EntityType == newElement.EntityType && x.EntityId == newElement.EntityId);
      if (i == -1) { throw new Exception("Unable to swap elements because an element with a matching type was not found: " + newElement); }
      this.AllElements[i] = newElement;
    }

    public List<AITier> GetTiers()
    {
      var tiers = new List<AITier>();

      foreach (var dimensionGroup in _dimensionGroups.Select(x => x.ToList()).ToList())
      {
        var tier = Criteria.CreateTierFromList(dimensionGroup);
        tiers.Add(tier);
      }

      return tiers;
    }

    public static AITier CreateTierFromList(List<Element> dimensionGroup)
    {
      // First() throws on an empty group. The tier takes its type and id from the first element; a
      // single element is added as is, while two or more are wrapped in one rollup.
      var firstElement = dimensionGroup.First();

      var tier = new AITier(firstElement.EntityType, firstElement.EntityId);

      if (dimensionGroup.Count == 1)
      {
        var element = new AIElement(firstElement.Id, firstElement.IsUncategorized);
        tier.AddElement(element);
      }
      else
      {
        var rollup = new AIRollupElement(dimensionGroup.Select(x => new AIElement(x.Id, x.IsUncategorized)).ToList<AIBaseElement>());
        tier.AddElement(rollup);
      }

      return tier;
    }

    public bool ContainsContext() => this.AllElements.Any(x => x.EntityType == EntityType.Context);
    public bool ContainsComponent() => this.AllElements.Any(x => x.EntityType == EntityType.Component);

    public Criteria Clone()
    {
      var criteria = new Criteria();
      var elements = AllElements.Select(x => x.Clone()).ToList();
      criteria.SetElements(elements);
      return criteria;
    }

    public override string ToString()
    {
      return string.Join(",", this.AllElements);
    }

  }
}
