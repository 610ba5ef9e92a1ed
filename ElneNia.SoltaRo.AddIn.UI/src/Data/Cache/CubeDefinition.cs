using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// A journal cube as the server describes it, with the element mappings of each dimension.
    /// </summary>
    public class CubeDefinition
    {
        private readonly Dictionary<string, DimensionMappingCache> _mappings = new Dictionary<string, DimensionMappingCache>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; set; }
        public int PrecisionSetting { get; set; }
        public bool IsValidConfiguration { get; set; }
        public List<DimensionDefinition> CubeDimensions { get; set; } = new List<DimensionDefinition>();
        public DimensionDefinition AccountDimension { get; set; }
        public DimensionDefinition CompanyDimension { get; set; }
        public DimensionDefinition OtherCompanyDimension { get; set; }

        /// <summary>
        /// The server's cube definition tells member dimensions (Adhoc) from value dimensions (Numeric,
        /// Text) only: no dimension is chosen once per session, every member dimension is read per line
        /// (a single cell repeats on every line) and the value dimensions once per entry.
        /// </summary>
        public List<DimensionDefinition> SessionDimensions => new List<DimensionDefinition>();

        public List<DimensionDefinition> LineDimensions => CubeDimensions.Where(d => d.Type == DimensionType.Adhoc).ToList();

        /// <summary>
        /// Every dimension that is not a line dimension: one value for the whole entry.
        /// </summary>
        public List<DimensionDefinition> SessionAndHeaderDimensions => CubeDimensions.Where(d => d.Type != DimensionType.Adhoc).ToList();

        public DimensionMappingCache GetDimensionMappingCache(string dimensionName)
        {
            if (!_mappings.TryGetValue(dimensionName, out var cache))
            {
                cache = new DimensionMappingCache();
                _mappings[dimensionName] = cache;
            }
            return cache;
        }
    }

    public class DimensionDefinition
    {
        public string Name { get; set; }
        public int CubeOrdinal { get; set; }
        public int CwOrdinal { get; set; }
        public bool CanFilter { get; set; }
        public string JournalSubset { get; set; }
        public string JournalSubsetAlias { get; set; }
        public DimensionType Type { get; set; }
    }
}
