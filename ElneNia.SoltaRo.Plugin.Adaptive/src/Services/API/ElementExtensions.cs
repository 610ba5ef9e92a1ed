/*
 * Decides whether two elements match. A null on either side or differing entity types never match,
 * and for the four dimension and attribute types the EntityIds must also be equal.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API;

public static class ElementExtensions
{
    public static bool MatchesDimension(this Element thisElement, Element otherElement)
    {
        if (thisElement == null || otherElement == null)
        {
            return false;
        }

        if (thisElement.EntityType != otherElement.EntityType)
        {
            return false; // exit early if entity types are different
        }

        switch (thisElement.EntityType)
        {
            case EntityType.Dimension:
            case EntityType.AccountAttribute:
            case EntityType.DimensionAttribute:
            case EntityType.LevelAttribute:
                return thisElement.EntityId == otherElement.EntityId;
            default:
                // Any other entity type that both elements share matches without comparing ids.
                return true;
        }
    }
}
