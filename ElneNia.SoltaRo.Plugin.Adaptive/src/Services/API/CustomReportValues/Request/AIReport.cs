/*
 * Builds a report request from three axes (columns, rows and a filter), each filled with segments
 * of tiers. It writes three integer flags as attributes, then the column, row and filter axes.
 * ConvertAttributesToDimensions replaces attribute tiers with their dimension when that dimension
 * is secured, and it refuses some layouts. Optimize prunes inaccessible elements, moves a complex
 * time tier from the filter to the columns, and lifts tiers common to the rows or to the columns
 * into the filter. It needs the metadata passed to the constructor. GetVectors expands the axes
 * into row-column pairs that carry the filter coordinates. The file also holds the rollup element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
   
      public class AIReport: IXmlSerializable
    {
        private readonly AdaptiveMetadata? _metadata;
        private readonly AIAxis _rowsAxis;
        private readonly AIAxis _colsAxis;
        private readonly AIAxis _filterAxis;


        /// <summary>
        /// Written as integer text in the report's attributes; each defaults to 0.
        /// </summary>
        public int ShowCellNotes { get; set; } = 0;
        public int SuppressZeroes { get; set; } = 0;
        public int SuppressRollups { get; set; } = 0;

        public string SerializedReportForTelemetry { get; set; }
        public string SerializedResponseForTelemetry { get; set; }


        /// <summary>
        /// Leaves metadata null, so Optimize throws on a report built this way.
        /// </summary>
        public AIReport(): this(null)
        { }
        
        public AIReport(AdaptiveMetadata? metadata)
        {
            this._metadata = metadata;
 
            this._colsAxis = new AIAxis("X");
            this._rowsAxis = new AIAxis("Y");
            this._filterAxis = new AIAxis("FILTER");
        }
        
        /// <summary>
        /// Attributes must come before any child element on the XmlWriter, so the flags are written
        /// before the axes.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("show-cell-notes",  this.ShowCellNotes.ToString());
            writer.WriteAttributeString("suppress-zeroes",  this.SuppressZeroes.ToString());
            writer.WriteAttributeString("suppress-rollups",  this.SuppressRollups.ToString());
            
            _colsAxis.Serialize(writer);
            _rowsAxis.Serialize(writer);
            _filterAxis.Serialize(writer);
        }

        public List<AIVector> GetVectors()
        {
            List<AIVector> aiVectors = new List<AIVector>();
            
            List<List<Coordinate>> rows = this._rowsAxis.GetAxisEdgeList();
            List<List<Coordinate>> cols = this._colsAxis.GetAxisEdgeList();
            
            // Only the first filter edge is used; an empty filter axis contributes no coordinates.
            List<Coordinate> filter = this._filterAxis.GetAxisEdgeList().FirstOrDefault() ?? new List<Coordinate>();

            // The vectors are the cross product of row and column edges, so 3 row edges and 4
            // column edges give 12 vectors, and an empty axis gives none. Union drops coordinates
            // that compare equal, so a coordinate shared by a row and a column appears once.
            foreach (var row in rows)
            {
                foreach (var col in cols)
                {
                    aiVectors.Add( new AIVector()
                    {
                        Coordinates = row.Union(col).Union(filter).ToList()
                    });
                }
            }
            
            return aiVectors;
        }
        
        public void Optimize()
        {
            if (this._metadata == null)
            {
                throw new Exception("Missing metadata");
            }

            // Pruning runs first, so the steps after it compare only the elements that remain.
            this.RemoveInaccessibleElements(this._metadata);
            this.MoveComplexTimeElementFromFiltersToCols();

            // Tiers that RemoveCommonIdenticalTiers returns from the rows, and then from the
            // columns, are each added to the filter axis as a segment.
            List<AITier> commonRowTiers = this._rowsAxis.RemoveCommonIdenticalTiers();
            this.AddFilter(commonRowTiers);

            List<AITier> commonColTiers = this._colsAxis.RemoveCommonIdenticalTiers();
            
            this.AddFilter(commonColTiers);
            
        }

        private void MoveComplexTimeElementFromFiltersToCols()
        {
            var timeTier = this._filterAxis.RemoveComplexTimeElementTier();
            if (timeTier != null)
            {
                // A complex time tier taken from the filter is added to each column segment; when
                // the filter has none, nothing changes.
                this._colsAxis.AddTierToEverySegment(timeTier);
            }
        }

        public bool CheckValid()
        {
            // Only the row and column axes are checked; the filter axis is not.
            return this._rowsAxis.CheckValid() &&  this._colsAxis.CheckValid();
        }

        public XmlSchema? GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
        }

        public void RemoveInaccessibleElements(AdaptiveMetadata metadata)
        {
            this._filterAxis.RemoveInaccessibleElements(metadata);
            this._rowsAxis.RemoveInaccessibleElements(metadata);
            this._colsAxis.RemoveInaccessibleElements(metadata);
        }

        /// <summary>
        /// Logs rows before columns, whereas WriteXml writes columns first.
        /// </summary>
        public void Log(StringBuilder sb)
        {
            this._rowsAxis.LogAxis(sb);
            this._colsAxis.LogAxis(sb);
            this._filterAxis.LogAxis(sb);
        }
        
        /// <summary>
        /// Each call adds one segment, made of the given tiers, to the column axis.
        /// </summary>
        public void AddCol(List<AITier> colGroups)
        {
            this._colsAxis.AddSegment(colGroups);
        }
        
        public void AddRow(List<AITier> rowGroups)
        {
            this._rowsAxis.AddSegment(rowGroups);
        }
        
        public void AddFilter(List<AITier> filterGroups)
        {
            this._filterAxis.AddSegment(filterGroups);
        }

        /// <summary>
        /// Account and level are checked once each with id -1. Other dimensions are checked only
        /// when one of their attributes appears on the rows or columns.
        /// </summary>
        public void ConvertAttributesToDimensions(AdaptiveMetadata metadata)
        {
            if (metadata.GetDimension(EntityType.Account, -1).IsSecured)
            {
                this.ConvertAttributesToDimensionsInternal(metadata, EntityType.AccountAttribute, EntityType.Account, -1);
            }

            if (metadata.GetDimension(EntityType.Level, -1).IsSecured)
            {
                this.ConvertAttributesToDimensionsInternal(metadata, EntityType.LevelAttribute, EntityType.Level, -1);
            }


            // Attribute ids are mapped to dimension ids and deduplicated again, because several
            // attributes can share a dimension. For example, attributes 7 and 9 of dimension 3
            // give just [3].
            List<int> dimIds = this._rowsAxis.GetDimensionAttributeIds()
                .Concat(this._colsAxis.GetDimensionAttributeIds())
                .Distinct()
                .ToList().Select(x=>metadata.GetDimensionIdFromAttributeId(x))
                .Distinct()
                .ToList();
            
            foreach (int dimId in dimIds)
            {
                var dim = metadata.GetDimension(EntityType.Dimension, dimId);
                if (dim.IsSecured)
                {
                    this.ConvertAttributesToDimensionsInternal(metadata, EntityType.DimensionAttribute, EntityType.Dimension, dimId); 
                }
           
            }

        }

        /// <summary>
        /// Converts on a single axis. If the dimension or its attributes are on both axes, the row
        /// tiers shared by all segments move into every column segment first. If rows still use the
        /// dimension after that, the report is rejected.
        /// </summary>
        private void ConvertAttributesToDimensionsInternal(AdaptiveMetadata metadata, EntityType attributeType,
            EntityType dimensionType, int dimId)
        {
            var existsInCols = this._colsAxis.ContainsDimension(dimensionType, dimId) ||
                               this._colsAxis.ContainsAttribute(metadata, attributeType, dimId);
            var existsInRows = this._rowsAxis.ContainsDimension(dimensionType, dimId) ||
                               this._rowsAxis.ContainsAttribute(metadata, attributeType, dimId);

            if (!existsInCols && !existsInRows)
            {
                return;
            }

            if (existsInRows && existsInCols)
            {
                var commonTiers =
                    this._rowsAxis.RemoveCommonIdenticalTiers(metadata, attributeType, dimensionType, dimId);
                
                if (commonTiers.Any())
                {
                    foreach (var tier in commonTiers)
                    {
                        this._colsAxis.AddTierToEverySegment(tier);
                    }

                    // Checked again, because moving the common tiers may have removed the
                    // dimension from the rows.
                    existsInRows = this._rowsAxis.ContainsDimension(dimensionType, dimId) ||
                                   this._rowsAxis.ContainsAttribute(metadata, attributeType, dimId);

                }

                if (existsInRows)
                { 
                    
                    throw new UnsupportedReportException("Attributes on rows and cols not supported");
                }
            }

            // At this point only one axis uses the dimension, so that axis does the conversion.
            var ax = existsInRows ? this._rowsAxis : this._colsAxis;
            ax.ConvertAttributeToDimension(metadata, attributeType, dimensionType, dimId); 
        }
    }

    /// <summary>
    /// Groups child elements into a single element whose key is built from the sorted child keys,
    /// so the order of the children does not change it.
    /// </summary>
    public class AIRollupElement : AIBaseElement
    {
        public List<AIBaseElement> RollupElements { get; private set; } = new List<AIBaseElement>();

        public AIRollupElement(List<AIBaseElement> elements)
        {
            this.RollupElements.AddRange(elements);
            // The key is stored rather than computed, so it must be refreshed after every change
            // to RollupElements.
            this.UpdateKey();
        }

        public void UpdateKey()
        {
            // Keys sort as strings: children 5U and 12 give "[12,5U]".
            this.Key = $"[{String.Join(",", this.RollupElements.Select(x => x.Key).OrderBy(x => x))}]";
        }

        public override string Key { get; protected set; }

        public override AIBaseElement Clone()
        {
            // Deep copy: each child is cloned as well.
            return new AIRollupElement(this.RollupElements.Select(x => x.Clone()).ToList());
        }

        public override void Serialize(XmlWriter writer)
        {
            writer.WriteStartElement("rollup");

            // Children are written in list order, not key order.
            this.RollupElements.ForEach(x => { x.Serialize(writer); });
            
            writer.WriteEndElement();
        }

        public void RemoveFromRollup(AIElement aiElement)
        {
            // List.Remove matches by Equals, which AIElement does not override, so the argument
            // must be the same instance held in the list.
            this.RollupElements.Remove(aiElement);
            this.UpdateKey();
        }
    }
