/*
 * Holds one segment of a report axis: a list of tiers, with at most one tier per dimension key. It
 * also keeps a key made from the sorted dimension keys, which UpdateCalculatedFields recomputes
 * after each change. A segment expands into coordinate lists as the Cartesian product of its
 * tiers' coordinates, and it writes itself as a segment XML element. It can also prune
 * inaccessible elements, replace attribute tiers with a dimension tier, clone itself, and merge in
 * another segment that has the same dimensions and differs in one tier.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AISegment
{
    /// <summary>
    /// Not readonly, so that Clone can assign a deep-copied list in its object initializer.
    /// </summary>
    private List<AITier> _tiers = new List<AITier>();

    public string SegmentDimensionKey { get; private set; }
    
    private void UpdateCalculatedFields()
    {
        this.SegmentDimensionKey = AISegment.CreateSegmentDimensionKey(this._tiers);
    }

    /// <summary>
    /// Wraps the live list, so later changes to the segment show through the returned view.
    /// </summary>
    public ReadOnlyCollection<AITier> GetTiers()
    {
        return _tiers.AsReadOnly();
    }

    /// <summary>
    /// A tier whose dimension key is already present is merged into the existing tier rather than
    /// added, which keeps one tier per dimension key.
    /// </summary>
    public void AddTier(AITier tier)
    {
        var existingTier = _tiers.FirstOrDefault(x => x.DimensionKey == tier.DimensionKey);
        if (existingTier != null)
        {
            existingTier.MergeTier(tier);
        }
        else
        {
            this._tiers.Add(tier);
        }

        this.UpdateCalculatedFields();
    }

    /// <summary>
    /// Unlike the other overload, a duplicate dimension throws here; the new tier is returned so
    /// the caller can add elements to it.
    /// </summary>
    public AITier AddTier(EntityType type, int entityId)
    {
        if (ContainsDimension(type, entityId))
        {
            throw new Exception($"Dimension {type}:{entityId} already exist in this segment");
        }

        AITier tier = new AITier(type, entityId);
        this._tiers.Add(tier);

        this.UpdateCalculatedFields();

        return tier;
    }

    public static string CreateSegmentDimensionKey(List<AITier> tiers)
    {
        // Sorting makes the key independent of tier order: dimension keys "b" and "a" give "a|b".
        return string.Join("|",tiers.Select(x=>x.DimensionKey).OrderBy(x=>x));
    }
    
    /// <summary>
    /// When there is no tier for the dimension, the null key matches only a null elementKey.
    /// </summary>
    public bool ContainSameElementsForDimensionKey(string dimensionKey, string elementKey)
    {
        var dimension = this._tiers.FirstOrDefault(x => x.DimensionKey == dimensionKey);
        
        return dimension?.ElementKey == elementKey;
    }

    public void RemoveDimension(string dimensionKey)
    {
        this._tiers.RemoveAll(x => x.DimensionKey == dimensionKey);
        this.UpdateCalculatedFields();
    }

    public bool CanRemoveDimension(string dimensionKey)
    {
        // Needs at least two tiers, so removing this one still leaves a tier.
        return _tiers.Count >= 2 && ContainsDimension(dimensionKey);
    }

    public bool ContainsDimension(EntityType entityType, int entityId)
    {
        string dimensionKey = AITier.CreateDimensionKey(entityType, entityId);
        return ContainsDimension(dimensionKey);
    }

    public bool ContainsDimension(string dimensionKey)
    {
        return _tiers.Any(x => x.DimensionKey == dimensionKey);
    }

    public bool ContainsAttribute(AdaptiveMetadata metadata, EntityType entityType, int dimId)
    {
        // For generic dimension attributes, only attributes that belong to dimId count; for other
        // attribute types, dimId is ignored and any tier of that type matches.
        if(entityType == EntityType.DimensionAttribute){
            return _tiers.Any(x => x.EntityType == entityType && metadata.GetDimensionIdFromAttributeId(x.EntityId) == dimId);
        }
        else
        {
            return _tiers.Any(x => x.EntityType == entityType);
        }
    }

    //when we encounter a dimension attribute that isn't from an attribute dimension, we must
    //replace it with the dimension itself.
    public bool ConvertAttributeToDimension(AdaptiveMetadata metadata, EntityType attributeType, EntityType dimensionType, int dimId)
    {
        var attributeTiers = this._tiers.Where(x => x.EntityType == attributeType).ToList();
        if (attributeType == EntityType.DimensionAttribute)
        {
            attributeTiers = attributeTiers.Where(x => metadata.GetDimensionIdFromAttributeId(x.EntityId) == dimId).ToList();
        }
        
        if (!attributeTiers.Any())
        {
            return false;
        }

        var existingDimensionTier = this._tiers.FirstOrDefault(x => x.EntityType == dimensionType && x.EntityId == dimId);
        if (existingDimensionTier != null)
        {
            // A tier for the dimension itself is included in the product and removed together with
            // the attribute tiers.
            attributeTiers.Add(existingDimensionTier);
        }

        var convertedTier = new AITier(dimensionType, dimId);

        // Each combination of one coordinate per tier is converted. For example, two tiers with 2
        // and 3 coordinates give 6 sets, and each set maps to a list of dimension elements that
        // becomes one new element, a rollup when the list has several.
        var coordinateSets = attributeTiers.Select(x=>x.CreateCoordinates()).ToList().Cartesian().Select(x=>x.ToList()).ToList();
        foreach (var coordinateSet in coordinateSets)
        {
            var coordinatesForAttributeDimensions = coordinateSet.Where(x => x.Type == attributeType).ToList();
            // Null when the segment had no tier for the dimension.
            var coordinateForDim = coordinateSet.FirstOrDefault(x => x.Type == dimensionType);
            var coordinateForAttribute = coordinatesForAttributeDimensions.FirstOrDefault();
            var newElementForAttributeDimension = metadata.GetDimension(coordinateForAttribute.Type, coordinateForAttribute.EntityId).BaseDimension.ConvertAttributeToDimensionElementList(coordinatesForAttributeDimensions , coordinateForDim);
            
            if (!newElementForAttributeDimension.Any())
            {
                // elements were removed by the security filter
                continue;
            }

            var newElement = AIBaseElement.CreateFromElements(metadata,
                newElementForAttributeDimension);
            
            convertedTier.AddElement(newElement);
        }

        // The source tiers are removed only after every combination has been read; the converted
        // tier is then appended, even when it is empty.
        attributeTiers.ForEach(x => this._tiers.Remove(x));
        this._tiers.Add(convertedTier);

        this.UpdateCalculatedFields();
        // Returns true when the security filter dropped every combination and the new tier has no
        // elements.
        return convertedTier.Elements.Count == 0;
    }

    public void Serialize(XmlWriter writer)
    {
        if (this._tiers.Count == 0)
        {
            // Don't emmit empty segments
            return;
        }

        writer.WriteStartElement("segment");
        foreach (var tier in this._tiers)
        {
            tier.Serialize(writer);
        }
        writer.WriteEndElement();
    }

    public List<List<Coordinate>> CreateCoordinates()
    {
        if (!this._tiers.Any())
        {
             // the report will fail to validate if Y and X axes don't add up in dimensionality 
               return new List<List<Coordinate>>();
        }
        // For example, tiers giving 2 and 3 coordinates produce 6 lists of 2 coordinates each.
        return this._tiers.Select(x => x.CreateCoordinates()).ToList().Cartesian().Select(x=> x.ToList()).ToList();
    }

    public int NumberOfTiersWithLists()
    {
        // MergeNewSegment uses this count to choose its merge path.
        return _tiers.Count(x => x.Elements.Count > 1);
    }
    
    public bool RemoveInaccessibleElements(AdaptiveMetadata metadata)
    { 
        // Stops at the first tier left empty and returns true, so the tiers after it are not
        // pruned.
        foreach (var tier in this.GetTiers())
        {
            tier.RemoveInaccessibleElements(metadata);
            if (tier.Elements.Count == 0)
            {
                // Segment is inaccessible because of a missing dimension
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// newSegment must have a tier for each of this segment's dimension keys, or First throws. Its
    /// differing tier must hold exactly one element, or Single throws.
    /// </summary>
    public bool MergeNewSegment(AISegment newSegment)
    {
        // With two or more list tiers, adding an element would no longer form a Cartesian product,
        // so the merge is refused.
        if (this.NumberOfTiersWithLists() > 1)
        {
            return false;
        }
        
        var newTiers = newSegment.GetTiers();
        
        // The check above leaves at most one list tier, so SingleOrDefault does not throw here.
        var tierWithElements = this._tiers.SingleOrDefault(x => x.Elements.Count > 1);

        //
        // Merge newSegment into one of two cases:
        //  If the original tier doesn't some tier with an element list, we are effectively trying to enumerate
        //  all of the elements in that dimension, and combine the element lists from the newSegment. 
        //
        //  Alternatively, we are enumerating everything, where each new segment introduced contains a unique dimension.
        //  In this situation, we add the elements of that to the cartesian product of the existing dimensions.

        if (tierWithElements != null)
        {
            AITier tierToRemove = null;
            foreach (var tier in this._tiers)
            {
                var newTier = newTiers.First(x => x.DimensionKey == tier.DimensionKey);
                // The list tier's counterpart supplies the element to append; every other tier
                // must match exactly. For example, account [1,2] with level 5, merged with account
                // 3 and level 5, gives account [1,2,3].
                if (tier.Elements.Count > 1)
                {
                    tierToRemove = newTier;
                }
                else if (newTier.ElementKey != tier.ElementKey)
                {
                    return false;
                }
            }

            var newElement = tierToRemove.Elements.Single();
            tierWithElements.AddElement(newElement);
            return true;
        }
        else
        {
            AITier? tierToRemove = null;
            AITier? tierToAddTo = null;
            
            foreach (var tier in this._tiers)
            {
                var newTier = newTiers.First(x => x.DimensionKey == tier.DimensionKey);
                // Only one tier may differ. For example, account 1 with level 5, merged with
                // account 2 and level 5, turns account into the list [1,2].
                if (newTier.ElementKey != tier.ElementKey)
                {
                    if (tierToRemove != null)
                    {
                        // it will still match, but not as a cartesian product. It will contain two non overlapping datasets.
                        return false;
                    }
                    
                    tierToRemove = newTier;
                    tierToAddTo = tier;
                }
            }

            //unusual, but this can happen if someone assigns the same element as a category and a rollup, and datasets
            //are identical.
            if (tierToRemove == null)
            {
                return true;
            }
            
            var newElement = tierToRemove.Elements.Single();
            tierToAddTo.AddElement(newElement);
            return true;
        }
    }

    public AISegment Clone()
    {
        AISegment clonedSegment = new AISegment()
        {
            _tiers = _tiers.Select(x => x.Clone()).ToList(),
        };
        // The object initializer bypasses UpdateCalculatedFields, so the key is recomputed here.
        clonedSegment.UpdateCalculatedFields();
        return clonedSegment;
    }
    
    public List<int> GetDimensionAttributeIds()
    {
        // Returns ids of generic dimension-attribute tiers only; account and level attributes are
        // not included.
        return this._tiers.Where(x=> x.EntityType == EntityType.DimensionAttribute).Select(x=>x.EntityId).ToList();
    }
    
}
