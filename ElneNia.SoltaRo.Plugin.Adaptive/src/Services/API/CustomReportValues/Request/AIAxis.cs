using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AIAxis(string type)
{
    public void Serialize(XmlWriter writer)
    {
        // A filter axis with no segment, or whose first segment has no tiers, writes nothing at
        // all; row and column axes are always written.
        if (_axisType == "FILTER" && _segments.Count == 0)
            return; // do not output seg if it has no tiers
        if (_axisType == "FILTER" && _segments[0].GetTiers().Count == 0)
            return;
        writer.WriteStartElement("axis");
        writer.WriteAttributeString("type", _axisType);
        foreach (var seg in _segments)
        {
            seg.Serialize(writer);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Filter tiers all go onto one shared segment; row and column tiers form a new segment that is
    /// merged into an existing one when possible.
    /// </summary>
    public void AddSegment(List<AITier> aiTiers)
    {
        if (!aiTiers.Any())
            return;
        if (_axisType == "FILTER")
        {
            var filterSeg = GetFilterSegment();
            foreach (var tier in aiTiers)
            {
                filterSeg.AddTier(tier); // put every tier onto the single filter segment
            }
        }
        else
        {
            var newSegment = new AISegment();
            foreach (var tier in aiTiers)
            {
                newSegment.AddTier(tier);
            }

            // Check if sub list of segments can be combined
            if (!MergeSegmentOntoAxis(newSegment))
            {
                _segments.Add(newSegment); // if can't be merged add wholly
            }
        }
    }

    private bool MergeSegmentOntoAxis(AISegment newSegment)
    {
        // Segments holding any list tier are never merged and are always added whole.
        if (newSegment.NumberOfTiersWithLists() != 0)
            return false;
        // var each segment in this axis looking for a merge operation
        foreach (var existingSegment in _segments.Where(x => x.SegmentDimensionKey == newSegment.SegmentDimensionKey).ToList())
        {
            // if there are list tiers merge operation fails
            if (existingSegment.MergeNewSegment(newSegment)) // merge can fail due to dimension mismatch
                return true;
        }

        return false; // no merges found, add to segment list
    }

    private readonly string _axisType = type;
    private readonly List<AISegment> _segments = [];

    /// <summary>
    /// Creates the single filter segment on first use, so a filter axis holds at most one segment.
    /// </summary>
    private AISegment GetFilterSegment()
    {
        if (_segments.Count == 0)
        {
            _segments.Add(new AISegment());
        }

        return _segments.First();
    }

    /// <summary>
    /// With no metadata and EntityType.None every dimension is a candidate for removal.
    /// </summary>
    public List<AITier> RemoveCommonIdenticalTiers()
    {
        return RemoveCommonIdenticalTiers(null, EntityType.None, EntityType.None, -1);
    }

    /// <summary>
    /// Removes a dimension only when every segment carries the same single non-time element for it
    /// and allows its removal; the removed tiers are returned so a caller can reapply them
    /// elsewhere.
    /// </summary>
    public List<AITier> RemoveCommonIdenticalTiers(AdaptiveMetadata metadata, EntityType attributeType,
        EntityType dimensionType, int dimId)
    {
        var removedTiers = new List<AITier>();
        // for each unique dimension key
        foreach (var uniqueDimensionKey in _segments.SelectMany(x => x.GetTiers()
                     .Select(y => y.DimensionKey)).Distinct().ToList())
        {
            // retrieve the tier from the first segment
            var firstTier = _segments.First().GetTiers().FirstOrDefault(x => x.DimensionKey == uniqueDimensionKey);
            // if this tier found
            if (firstTier is null) continue;
            // if this tier has the same dimension attributes as the target axis attributes
            if (attributeType == EntityType.None ||
                (attributeType == EntityType.AccountAttribute && true) ||
                (attributeType == EntityType.LevelAttribute && firstTier.EntityType == attributeType) ||
                (dimensionType == EntityType.Account) ||
                (dimensionType == EntityType.Level && firstTier.EntityType == dimensionType) ||
                (attributeType == EntityType.DimensionAttribute && firstTier.EntityType == EntityType.DimensionAttribute &&
                 metadata.GetDimensionIdFromAttributeId(firstTier.EntityId) == dimId) ||
                (dimensionType == EntityType.Dimension && firstTier.EntityType == EntityType.DimensionAttribute &&
                 firstTier.EntityId == dimId))
            {
                // if this tier has only one element (impossible to be more than one element)
                // we also do not want to support removing complex time elements
                if (firstTier.Elements.Count == 1 && firstTier.Elements.First() is not AITimeElement)
                {
                    // this condition means that the combination is irrelevant
                    // ... and safe to remove because there is one element and singel dimension in every segment
                    // get the element id that will be retained
                    var retainedElementKey = firstTier.ElementKey;
                    // determine if all other segments contain matching dimension with the retained element
                    if (_segments.All(x =>
                            x.ContainSameElementsForDimensionKey(uniqueDimensionKey, retainedElementKey)))
                    {
                        // determine if all dimension key is not shared between any other tier
                        if (_segments.All(x => x.CanRemoveDimension(uniqueDimensionKey)))
                        {
                            removedTiers.Add(firstTier);
                            // remove either way from every seg, it is an inferior tier
                            _segments.ForEach(x => { x.RemoveDimension(uniqueDimensionKey); });
                        }
                    }
                }
            }
        }

        return removedTiers;
    }

    /// <summary>
    /// Flattens all segments into one list of coordinate paths, one inner list per axis item.
    /// </summary>
    public List<List<Coordinate>> GetAxisEdgeList()
    {
        var coordinateEdgeList = new List<List<Coordinate>>();
        foreach (var segment in _segments)
        {
            var axisCoordinates = segment.CreateCoordinates();
            coordinateEdgeList.AddRange(axisCoordinates);
        }

        return coordinateEdgeList;
    }

    public bool CheckValid()
    {
        if (_segments.Count == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only valid on filters; detaches the first tier holding a time element and returns it, or
    /// null if there is none.
    /// </summary>
    public AITier RemoveComplexTimeElementTier()
    {
        if (_axisType != "FILTER")
            throw new Exception("GetComplexTimeElement is only desiged to be used on Filters");
        if (_segments.Count == 0)
            return null;

        var timeTier = GetFilterSegment().GetTiers()
            .FirstOrDefault(y => y.Elements.Any(z => z is AITimeElement));
        if (timeTier is null)
            return null;
        _segments.First().RemoveDimension(timeTier.DimensionKey);
        return timeTier;
    }

    public void AddTierToEverySegment(AITier tierToCopy)
    {
        foreach (var segment in _segments)
        {
            // blind add to every segment, if filters the tier has already been expanded, if rows the dimension doesn't already exist in the seg
            // will never duplicate tiers
            segment.AddTier(tierToCopy);
        }
    }

    /// <summary>
    /// Segments left empty by the conversion are dropped after the loop, since removing during the
    /// foreach would throw.
    /// </summary>
    public void ConvertAttributeToDimension(AdaptiveMetadata metadata,
    EntityType attributeType, EntityType dimensionType, int dimId)
    {
        var segmentsToRemove = new List<AISegment>();
        foreach (var segment in _segments)
        {
            var isEmptyDimensionSegment =
                segment.ConvertAttributeToDimension(metadata, attributeType, dimensionType, dimId);
            if (isEmptyDimensionSegment)
            {
                segmentsToRemove.Add(segment);
            }
        }

        segmentsToRemove.ForEach(x => _segments.Remove(x));
    }

    /// <summary>
    /// On rows and columns an emptied segment is dropped; on filters it throws, because losing a
    /// filter would widen the report.
    /// </summary>
    public void RemoveInaccessibleElements(AdaptiveMetadata metadata)
    {
        var segmentsToRemove = new List<AISegment>();
        foreach (var segment in _segments)
        {
            var isEmptyDimensionSegment = segment.RemoveInaccessibleElements(metadata);
            if (isEmptyDimensionSegment)
            {
                if (_axisType == "FILTER")
                    throw new Exception("Invalid report due to inaccessible elements on filters");
                segmentsToRemove.Add(segment);
            }
        }

        segmentsToRemove.ForEach(x => _segments.Remove(x));
    }

    public bool ContainsAttribute(AdaptiveMetadata metadata, EntityType entityType, int dimId)
    {
        return _segments.Any(x => x.ContainsAttribute(metadata, entityType, dimId));
    }

    public bool ContainsDimension(EntityType entityType, int entityId)
    {
        return _segments.Any(x => x.ContainsDimension(entityType, entityId));
    }

    public void LogAxis(StringBuilder sb)
    {
        var axisName = _axisType == "FILTER" ? "Filter" : _axisType == "X" ? "Columns" : "Rows";
        var itemName = _axisType == "FILTER" ? "Filter" : _axisType == "X" ? "Column" : "Row";
        var edgeList = GetAxisEdgeList();
        sb.AppendLine($"{axisName} Items: ({edgeList.Count})");
        foreach (var axisItem in edgeList)
        {
            var isCompound = axisItem.Count > 1;
            if (isCompound)
            {
                sb.AppendLine($"\t{itemName}");
            }
            else
            {
                sb.Append($"\t{itemName}: ");
            }

            var tabs = isCompound ? "\t\t" : "";
            foreach (var tier in axisItem)
            {
                // Stripping "_-1" hides the entity id when it is -1, e.g. Account_-1 prints as
                // Account.
                var tierKey = $"{tier.Type.ToString()}_{tier.EntityId}".Replace("_-1", "") + ": " +
                              tier.Element.Key;
                sb.AppendLine($"{tabs}TIER: {tierKey}");
            }

            if (isCompound)
                sb.AppendLine($"");
        }

        sb.AppendLine("");
    }

    public List<int> GetDimensionAttributeIds()
    {
        return _segments.SelectMany(x => x.GetDimensionAttributeIds()).Distinct().ToList();
    }
}
