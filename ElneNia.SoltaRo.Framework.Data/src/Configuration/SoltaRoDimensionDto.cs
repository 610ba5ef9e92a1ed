/*
 * Describes one dimension of a cube: its name, two ordinals, its journal entry type and three
 * string-keyed setting dictionaries for journals, intercompany and other settings.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    public class SoltaRoDimensionDto
    {
        /// <summary>
        /// Starts the three dictionaries empty so they are not null on a new instance; setters can
        /// still assign null.
        /// </summary>
        public SoltaRoDimensionDto()
        {
            JournalsConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
            IntercoConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
            OtherConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
        }
        
        public string Name { get; set; }
        public int CubeOrdinal { get; set; }
        public int DisplayOrdinal { get; set; }
        /// <summary>
        /// Defaults to Session, the enum's zero value, until assigned.
        /// </summary>
        public DimensionJournalEntryType JournalEntryType { get; set; }
        public Dictionary<string, SoltaRoSettingDto> JournalsConfigSettings { get; set; }
        public Dictionary<string, SoltaRoSettingDto> IntercoConfigSettings { get; set; }
        public Dictionary<string, SoltaRoSettingDto> OtherConfigSettings { get; set; }
    }
}
