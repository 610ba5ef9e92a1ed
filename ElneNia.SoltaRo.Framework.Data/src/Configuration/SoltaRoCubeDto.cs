/*
 * Describes a cube: its name, a dimension list and three string-keyed setting dictionaries for
 * journals, intercompany and other settings, each holding SoltaRoSettingDto values.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    public class SoltaRoCubeDto
    {
        /// <summary>
        /// Starts the list and dictionaries empty, so they are not null on a new instance; the
        /// public setters can still replace them with null.
        /// </summary>
        public SoltaRoCubeDto()
        {
            Dimensions = new List<SoltaRoDimensionDto>();
            JournalsConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
            IntercoConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
            OtherConfigSettings = new Dictionary<string, SoltaRoSettingDto>();
        }
        
        public string Name { get; set; }
        /// <summary>
        /// Set on its own; nothing here keeps it equal to Dimensions.Count.
        /// </summary>
        public int TotalDimensions { get; set; }
        public List<SoltaRoDimensionDto> Dimensions { get; set; }
        public Dictionary<string, SoltaRoSettingDto> JournalsConfigSettings { get; set; }
        public Dictionary<string, SoltaRoSettingDto> IntercoConfigSettings { get; set; }
        public Dictionary<string, SoltaRoSettingDto> OtherConfigSettings { get; set; }
    }
}
