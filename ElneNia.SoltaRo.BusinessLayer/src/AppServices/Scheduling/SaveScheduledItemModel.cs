/*
 * Holds the saved settings of one scheduled item as a mutable data object: its id, name, enabled
 * flag, notification and frequency settings, day filter, hold and run-now flags, last run times,
 * the list of items it covers and its job parameter overrides.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling
{
    using System;
    using System.Collections.Generic;
    using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
    using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

    public class SaveScheduledItemModel : ISerializableType
    {
        /// <summary>
        /// Returns a fixed literal rather than a name taken from reflection, so renaming the class
        /// leaves this value unchanged.
        /// </summary>
        public string SerializedName => "SaveScheduledItemModel";
        
        public string Id { get; set; }
        public bool Enabled { get; set; }
        
        public bool NotificationFailureOnly { get; set; }
        
        public bool FrequencyAdvancedMode { get; set; }
        
        public FilterDaysModeEnum FilterDaysMode { get; set; }

        public bool HoldForDelivery { get; set; }
        
        public DateTimeOffset? LastRunTime { get; set; }
        
        public DateTimeOffset? LastActualRunTime { get; set; }
        
        public bool RunNowFlag { get; set; }
        
        
        /// <summary>
        /// String and list members start as empty values rather than null, so a new instance can be
        /// read without null checks, though setters can still assign null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        
        public string Notification { get; set; } = string.Empty;
        
        public string Frequency { get; set; } = string.Empty;
        
        public List<string> FilterDays { get; set; } = new List<string>();
        
        public List<string> ItemList { get; set; } = new List<string>();
        
        public List<SaveJobParameterModel> ParameterOverrides { get; set; } = new List<SaveJobParameterModel>();
    }
}
