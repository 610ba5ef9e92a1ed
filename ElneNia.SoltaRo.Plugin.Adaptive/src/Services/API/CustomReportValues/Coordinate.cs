using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues
{
    /// <summary>
    /// One report coordinate: dimension type and entity id plus an element, with keys derived from
    /// them.
    /// </summary>
    public class Coordinate
    {

        /// <summary>
        /// The member id is cast to int, so it must fit an int.
        /// </summary>
        public static Coordinate CreateCoordinate(AdaptiveDimension adaptiveDimension, AdaptiveMember adaptiveMember)
        {
            var element = new AIElement((int)adaptiveMember.Id, adaptiveMember.IsUncategorized);
            return new Coordinate(adaptiveDimension.EntityType, adaptiveDimension.EntityId, element);
        }

        internal Coordinate(EntityType type, int entityId, AIBaseElement element)
        {
            Type = type;
            EntityId = entityId;
            // The element is cloned so later edits to the caller's element do not change this
            // coordinate's keys.
            Element = element.Clone();
            SetCalculatedProperties();
        }

        /// <summary>
        /// Must run again after any change to Element, since Key embeds Element.Key; for Time
        /// entity 5 that is "&lt;type int&gt;:5:&lt;element key&gt;".
        /// </summary>
        void SetCalculatedProperties()
        {
            DimensionKey = $"{(int)Type}:{EntityId}";
            Key = DimensionKey + ":" + Element.Key;
            // A negative EntityId is left out of the logging name, giving just the type name.
            TypeKeyForLogging = Type + (EntityId >= 0 ? $"_{EntityId}" : "");
        }

        /// <summary>
        /// Gets or sets the entity type id.
        /// </summary>
        /// <value>The entity id.</value>
        public int EntityId { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public EntityType Type { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>The element.</value>
        public AIBaseElement Element { get; private set; }
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        public string Key { get; private set; }
        /// <summary>
        /// Gets or sets the dimension key.
        /// </summary>
        /// <value>The dimension key.</value>
        public string DimensionKey { get; private set; }
        /// <summary>
        /// Gets or sets the type for logging.
        /// </summary>
        /// <value>The type for logging.</value>
        public string TypeKeyForLogging { get; private set; }

        /// <summary>
        /// Only valid for a Time coordinate holding a single AIElement; a rollup or
        /// already-converted time element throws.
        /// </summary>
        internal void SetContext(IStratumMapService stratumMapService, Element contextElement)
        {
            if (Type != EntityType.Time)
                throw new Exception("Set Context is only valid for Time elements");
            var timeElement = Element as AIElement;

            if (timeElement == null)
            {
                throw new Exception("Context is not valid with consolidated time element");
            }
            // we have a default level, and a context.  We have a potentially consolidated element and a context.
            // we need to use the reference points from the context to translate the element
            var period = stratumMapService.GetPeriodById(timeElement.Id);
            // The bb flag will turn the periodId into the period representing the end of the previous year/quarter/month whatever
            // Figure out two things: 1. the level of detail in the contextElement and 2. the level of detail as a minimum level of the period
            // unless of course we are using a bb flag, then we want to take the previous that number

            var contextStratum = stratumMapService.GetStratum(contextElement);
            // Beginning balance: first move the period to the context's level, then use the
            // previous period's last leaf at the default input level.
            if (contextElement.IsBeginningBalance)
            {
                // A lower Level here means coarser, so go down through the last child until the
                // context level is reached.
                while (period.GetStratum(stratumMapService).Level < contextStratum.Level)
                {
                    period = period.Periods.Last();
                }
                // If the period is finer than the context, climb parents until the levels match.
                while (period.GetStratum(stratumMapService).Level > contextStratum.Level)
                {
                    period = period.ParentPeriod;
                }
                // Now we are definitely at the same level
                // and we are going to use the last period, and the default period input level

                var inputLevelOfCurrentPeriod = stratumMapService.GetDefaultPeriodInputLevel();
                // A period with no predecessor depends on GetPreviousPeriod's handling, which
                // these lines do not check.
                var previousPeriod = stratumMapService.GetPreviousPeriod(period).GetLastLeafItem(stratumMapService, inputLevelOfCurrentPeriod);

                // The result is a plain element, not ptd, so the coordinate reads a single balance
                // value.
                Element = new AIElement(previousPeriod.Id, false);
            }
            else
            {
                // Period-to-date needs a period one level finer than the context stratum, reached
                // through the last child.
                while (period.GetStratum(stratumMapService).Level < (contextStratum.Level + 1))
                {
                    period = period.Periods.Last();
                }

                // The ptd element pairs the leaf period with the context stratum the value
                // accumulates over.
                Element = new AITimeElement("ptd", period.Id, contextStratum.Id);
            }
            // Keys are rebuilt because Element was replaced.
            SetCalculatedProperties();
        }

        public bool IsComplexTypeTimeElement()
        {
            return Element is AITimeElement;
        }
        public List<AIElement> GetElements()
        {
            // A ptd time element has no plain elements to list, so it gives an empty list.
            if (Element is AITimeElement) return new List<AIElement>();
            if (Element is AIElement ae)
            {
                return new List<AIElement> {ae};
            }
            if (Element is AIRollupElement aire)
            {
                // Only AIElement children of a rollup are returned; other child types are left
                // out.
                return aire.RollupElements.OfType<AIElement>().ToList();
            }
            return new List<AIElement>();
        }

        public override string ToString()
        {
            return TypeKeyForLogging;
        }
    }
}
