/*
 * One setting: its key, description, value type and a list of values; SettingValues stays null
 * until assigned.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Framework.Data.Configuration
{
    public class SoltaRoSettingDto
    {
        public string SettingId { get; set; }
        public string SettingDescription { get; set; }
        public SettingType Type { get; set; }
        public List<string> SettingValues { get; set; }
    }
}
