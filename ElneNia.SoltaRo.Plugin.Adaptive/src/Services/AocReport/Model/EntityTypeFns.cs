/*
 * Translates in both directions between the short entity type codes used in the AOC XML and the
 * EntityType enum.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public static class EntityTypeFns
    {

        /// <summary>
        /// Converts a string from the AOC XML files to EntityType
        /// </summary>
        public static EntityType EntityTypeStringToType(string type)
        {
            // Matching is exact and case-sensitive: "acct" gives Account, but "Acct" gives None.
            switch (type)
            {
                case "aAttr":
                    return EntityType.AccountAttribute;
                case "dAttr":
                    return EntityType.DimensionAttribute;
                case "lAttr":
                    return EntityType.LevelAttribute;
                case "time":
                    return EntityType.Time;
                case "lvl":
                    return EntityType.Level;
                case "cur":
                    return EntityType.Currency;
                case "acct":
                    return EntityType.Account;
                case "ver":
                    return EntityType.Version;
                case "dim":
                    return EntityType.Dimension;
                // Unknown or null codes do not throw here but map to None, unlike in the reverse
                // method.
                default:
                    return EntityType.None;
            }
        }

        /// <summary>
        /// Inverse of EntityTypeStringToType for the nine named types, so a round trip such as
        /// Level to "lvl" and back returns Level.
        /// </summary>
        public static string EntityTypeTypeToString(EntityType type)
        {
            switch (type)
            {
                case EntityType.AccountAttribute:
                    return "aAttr";
                case EntityType.DimensionAttribute:
                    return "dAttr";
                case EntityType.LevelAttribute:
                    return "lAttr";
                case EntityType.Time:
                    return "time";
                case EntityType.Level:
                    return "lvl";
                case EntityType.Currency:
                    return "cur";
                case EntityType.Account:
                    return "acct";
                case EntityType.Version:
                    return "ver";
                case EntityType.Dimension:
                    return "dim";
                // None and any value outside the nine named types throw, so a code that parsed to
                // None cannot be turned back into a string.
                default:
                    throw new Exception($"Invalid EntityType {type}");
            }
        }
    }
}
