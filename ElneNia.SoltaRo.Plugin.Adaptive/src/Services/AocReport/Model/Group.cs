/*
 * Parses a grouping definition from report XML into an id, its single GroupTier and its parts, and
 * throws for groupings it cannot handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class Group
    {
        public string Id { get; protected set; }
        public GroupTier GroupTier { get; protected set; }
        public List<GroupPart> Parts { get; }

        public Group(XmlNode node)
        {
            Id = node.Select("@id", "");

            var tierInfos = node.SelectNodes("tiers/tier").OfType<XmlNode>();
            // Zero tiers and more than one tier both throw, so GroupTier is always built from
            // exactly one tier node.
            if (tierInfos.Count() != 1)
            {
                throw new Exception("Unsupported Grouping, expected 1 tier found " + tierInfos.Count());
            }

            GroupTier = tierInfos.Select(x => new GroupTier(x)).First();
            Parts = node.SelectNodes("parts/partInfo").OfType<XmlNode>().Select(x => new GroupPart(x)).ToList();
            // A group with no partInfo nodes throws, so every constructed Group has at least one
            // part.
            if (!Parts.Any())
            {
                throw new Exception("Invalid Group - Expected at least 1 group part");
            }
        }
    }
}
