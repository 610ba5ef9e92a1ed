using System.Collections.Generic;

namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    /// <summary>
    /// A configured cube as the app server hands it to the add-in: its dimensions with their journal
    /// settings, and the account, company and other company dimensions picked out of them.
    /// </summary>
    public class CubeDefinitionDto
    {
        public string Name { get; set; }
        public bool IsValidConfiguration { get; set; }
        public int PrecisionSetting { get; set; }
        public List<DimensionDefinitionDto> CubeDimensions { get; set; }
        public DimensionDefinitionDto AccountDimension { get; set; }
        public DimensionDefinitionDto CompanyDimension { get; set; }
        public DimensionDefinitionDto OtherCompanyDimension { get; set; }
    }

    /// <summary>
    /// One dimension of a cube definition.
    /// </summary>
    public class DimensionDefinitionDto
    {
        public string Name { get; set; }
        public bool CanFilter { get; set; }
        public DimensionType Type { get; set; }
        public int CubeOrdinal { get; set; }
        public int CwOrdinal { get; set; }
        public string JournalSubset { get; set; }
        public string JournalSubsetAlias { get; set; }
    }

    /// <summary>
    /// How a dimension's members are entered in a journal entry.
    /// </summary>
    public enum DimensionType
    {
        Adhoc,
        Numeric,
        Text
    }
}
