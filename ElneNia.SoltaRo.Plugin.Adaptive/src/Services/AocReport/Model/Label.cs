/*
 * Models a report label as a composite format string whose placeholders are filled by evaluating
 * each of its label definitions against a list of elements. LabelDefinition is an Element that
 * also carries a label type and an adapter id, both read from XML. Clone on either class builds
 * new Label and LabelDefinition objects rather than sharing the existing ones.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class Label
    {
        /// <summary>
        /// A null node yields a null Label rather than an empty one, so callers must handle null.
        /// </summary>
        public static Label CreateInstance(XmlNode? node)
        {
            if (node == null)
            {
                return null;
            }

            return new Label(node);
        }


        public string Text { get; set; }
        internal List<LabelDefinition> LabelDefinitions { get; set; }

        public Label()
        {
        }
        

        Label(XmlNode node)
        {
            Text = node.Select("text", "");
            LabelDefinitions = node.SelectNodes("labelDefinition").OfType<XmlNode>().Select(x => new LabelDefinition(x)).ToList();
        }

        /// <summary>
        /// Definitions are evaluated in list order, and the results fill Text's placeholders by
        /// position. For example, Text "{0} Sales {1}" with results "Jan" and "Actual" gives "Jan
        /// Sales Actual". If Text has more placeholders than there are definitions, string.Format
        /// throws.
        /// </summary>
        internal string Evaluate(LabelEvaluationService labelEvaluationService, List<Element> elements)
        {
            List<string> defValues = new List<string>();
            foreach (var labelDef in LabelDefinitions)
            {
                defValues.Add(labelEvaluationService.Evaluate(labelDef, elements));
            }

            return string.Format(Text, defValues.ToArray());
        }

        public Label Clone()
        {
            return new Label
            {
                Text = this.Text,
                LabelDefinitions = this.LabelDefinitions?.Select(x => x.Clone()).ToList(),
            };
        }

        public override string ToString()
        {
            return $"'{Text} - {string.Join(",", LabelDefinitions)}";
        }

    }

    class LabelDefinition : Element
    {
        public int Type { get; set; }
        public int AdapterId { get; set; }

        /// <summary>Values of Type: fixed text such as the refresh date, or the name of a report element.</summary>
        public static class LabelTypeEnum { public const int Fixed = 0; public const int ReportDimension = 1; }


        public LabelDefinition()
        {
            
        }
        public LabelDefinition(XmlNode node)
        {
            Type = node.Select("@type", -1);
            AdapterId = node.Select("@adapterId", -1);

            Id = node.Select("@id", -1);
            EntityType =  (EntityType)node.Select("typeId/type/@entityType", 0);

            EntityId = node.Select("typeId/type/@entityId", -1);
        }
        /// <summary>
        /// Copies the inherited Element fields as well as Type and AdapterId.
        /// </summary>
        public LabelDefinition Clone()
        {
            return new LabelDefinition
            {
                Type = this.Type,
                AdapterId = this.AdapterId,
                Id = this.Id,
                EntityType = this.EntityType,
                EntityId = this.EntityId,
                Offset = this.Offset,
                DurationTypeId = this.DurationTypeId,
                IsBeginningBalance = this.IsBeginningBalance,
                IsUncategorized = this.IsUncategorized,
            };
        }
    }
}
