/*
 * Holds one dimension of a report request (an entity type plus an entity id) and the elements
 * chosen on it, and writes it as a tier XML element. Each change made through AddElement,
 * MergeTier or RemoveElement calls UpdateCalculatedFields, which keeps DimensionKey and ElementKey
 * in step with the list. RemoveInaccessibleElements prunes the list against the metadata's access
 * rules, and CreateCoordinates turns each element into a Coordinate.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AITier
{
    public AITier(EntityType entityType, int entityId)
    {
        EntityType = entityType;
        EntityId = entityId;
        UpdateCalculatedFields();
    }

    /// <summary>
    /// Casts the entity type to its number, so a type whose value is 3 with id 12 gives "3:12".
    /// </summary>
    public static string CreateDimensionKey(EntityType entityType, int entityId) => $"{(int)entityType}:{entityId}";

    public EntityType EntityType { get; private set; }
    public int EntityId { get; private set; }

    public string DimensionKey { get; private set; }

    /// <summary>
    /// Holds the element keys, sorted as strings and joined with commas: keys 7 and 12 give "12,7",
    /// and an empty tier gives an empty string.
    /// </summary>
    public string ElementKey { get; private set; }

    public List<AIBaseElement> Elements { get; private set; } = new();

    public void AddElement(AIBaseElement element)
    {
        // An element whose Key is already present is ignored, so adding the same element twice
        // leaves both the list and its keys unchanged.
        if (Elements.Any(x => x.Key == element.Key))
        {
            return;
        }
        Elements.Add(element);
        UpdateCalculatedFields();
    }

    public void MergeTier(AITier tier)
    {
        // Appends every element of the other tier without the Key check that AddElement applies,
        // so the same key can appear more than once.
        Elements.AddRange(tier.Elements);
        UpdateCalculatedFields();
    }

    private void RemoveElement(AIBaseElement element)
    {
        Elements.Remove(element);
        UpdateCalculatedFields();
    }

    private void UpdateCalculatedFields()
    {
        DimensionKey = CreateDimensionKey(EntityType, EntityId);
        ElementKey = string.Join(",", Elements.OrderBy(x => x.Key).Select(x => x.Key));
    }

    public void Serialize(XmlWriter writer)
    {
        writer.WriteStartElement("tier");
        writer.WriteAttributeString("type", EntityTypeFns.EntityTypeTypeToString(EntityType));
        // The entity-id attribute is only written for positive ids, so an id of 0 or below leaves
        // the tier with just its type.
        if (EntityId > 0)
        {
            writer.WriteAttributeString("entity-id", EntityId.ToString());
        }
        foreach (var element in Elements)
        {
            element.Serialize(writer);
        }
        writer.WriteEndElement();
    }

    public void RemoveInaccessibleElements(AdaptiveMetadata metadata)
    {
        if (!metadata.GetDimension(EntityType, EntityId).IsSecured)
        {
            return;
        }

        // Iterates over a copy because RemoveElement changes Elements during the loop.
        foreach (var element in Elements.ToList())
        {
            if (element is AIElement aiElement)
            {
                if (!metadata.GetDimension(EntityType, EntityId).HasAccessTo(aiElement.Id, aiElement.IsUncategorized))
                {
                    RemoveElement(element);
                }
            }
            else if (element is AIRollupElement rollupElement)
            {
                foreach (var rollup in rollupElement.RollupElements.OfType<AIElement>().ToList())
                {
                    if (!metadata.GetDimension(EntityType, EntityId).HasAccessTo(rollup.Id, rollup.IsUncategorized))
                    {
                        rollupElement.RemoveFromRollup(rollup);
                    }
                }

                // A rollup whose members have all been removed is dropped as a whole.
                if (!rollupElement.RollupElements.Any())
                {
                    RemoveElement(element);
                }
            }

        }
    }

    public List<Coordinate> CreateCoordinates() => Elements.Select(x => new Coordinate(EntityType, EntityId, x)).ToList();

    public AITier Clone()
    {
        var clone = new AITier(EntityType, EntityId)
        {
            Elements = Elements.Select(x => x.Clone()).ToList()
        };
        // The initializer replaces Elements after the constructor has computed keys for an empty
        // list, so the keys must be recomputed here.
        clone.UpdateCalculatedFields();
        return clone;
    }

    public override string ToString() => DimensionKey + ": " + ElementKey;

}
