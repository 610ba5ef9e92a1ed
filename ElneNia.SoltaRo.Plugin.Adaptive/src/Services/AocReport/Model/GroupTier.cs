/*
 * Parses one grouping tier from report XML: its level, its enabled and disabled elements, and the
 * entity the tier groups by. The entity is taken from an entity/element node if present, otherwise
 * from a string entity id, otherwise from the entity/type attributes. Only the string path
 * validates anything, and it throws for group kinds it does not handle. ToString prints the
 * result, for example "Account -1:2147483645 (GLAccounts.GroupId)".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class GroupTier
    {
        public int Level { get; protected set; }

        public EntityType EntityType { get; protected set; }

        public int EntityId { get; protected set; } = -1;

        public string StringEntityId { get; set; }

        public int Id { get; protected set; }

        public List<Element> Elements { get; protected set; }

        public List<Element> DisabledElements { get; protected set; }

        public override string ToString()
        {
            return EntityType + " " + EntityId + ":" + Id +
                   (string.IsNullOrEmpty(StringEntityId) ? "" : " (" + StringEntityId + ")");
        }

        public GroupTier(XmlNode node)
        {
            Level = node.Select("@level", -1);
            StringEntityId = node.Select("entity/stringEntity/@id", string.Empty);

            // Enabled and disabled elements are read from the element wrapped inside each flagged
            // element node. They must be filled before the entity is resolved, because the string
            // id branch checks the first enabled element.
            Elements = node.SelectNodes("elements/element[@enabled='true']/element").OfType<XmlNode>().Select(x => new Element(x)).ToList();
            DisabledElements = node.SelectNodes("elements/element[@enabled='false']/element").OfType<XmlNode>().Select(x => new Element(x)).ToList();

            var entityNode = node.SelectSingleNode("entity/element");
            if (entityNode != null)
            {
                var el = new Element(entityNode);
                EntityType = el.EntityType;
                EntityId = el.EntityId;
                Id = el.Id;
            }
            else if (!string.IsNullOrEmpty(StringEntityId))
            {
                if (StringEntityId == "Dimension.GroupId")
                {
                    throw new Exception("Custom Dimensions group is not supported");
                }

                if (StringEntityId == "Attributes_GroupId")
                {
                    throw new Exception("Attributes group is not supported");
                }
                if (StringEntityId == "AttributeAccount.GroupId")
                {
                    throw new Exception("Account Attribute group is not supported");
                }
                if (StringEntityId == "AttributeLevel.GroupId")
                {
                    throw new Exception("Level Attribute group is not supported");
                }
                if (StringEntityId.StartsWith("AttributeDimension") && StringEntityId.EndsWith(".GroupId"))
                {
                    throw new Exception("Custom Dimension Attribute group is not supported");
                }

                // An empty Elements list makes the left side null, which is not Account, so a
                // string entity with no enabled elements also throws.
                if (Elements.FirstOrDefault()?.EntityType != EntityType.Account)
                {
                    throw new Exception("String type entity is only supported for accounts");
                }

                EntityType = EntityType.Account;
                EntityId = -1;

                // GLAccounts.GroupId maps to the fixed id 2147483645. Any other remaining string
                // must be an integer, so "42" gives Id 42 and "abc" throws.
                if (StringEntityId == "GLAccounts.GroupId")
                {
                    Id = 2147483645;
                }
                else if (!int.TryParse(StringEntityId, out var idStr))
                {
                    throw new Exception($"Non-integer string entity id {StringEntityId}");
                }
                else
                {
                    Id = idStr;
                }
            }
            else
            {
                // Without entity/element or a string entity id, the tier groups by a type rather
                // than an item. EntityType and EntityId come from attributes, defaulting to 0 and
                // -1, and Id is -1.
                EntityType = (EntityType)node.Select("entity/type/@entityType", 0);
                EntityId = node.Select("entity/type/@entityId", -1);
                Id = -1;
            }

        }
    }
}
