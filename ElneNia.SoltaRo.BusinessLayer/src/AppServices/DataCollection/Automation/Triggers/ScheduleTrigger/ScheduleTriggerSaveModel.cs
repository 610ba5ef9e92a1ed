/*
 * Persisted form of a schedule trigger, read by the ScheduleTrigger constructor. New instances
 * default to a reoccurring daily run at 08:00 and get a StorageId from Utility.CreateId; that id
 * keys the storage bag holding LastRunTime, so a new id starts a fresh baseline with no fire on
 * its first tick.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger
{
    public class ScheduleTriggerSaveModel : ITriggerSaveModel
    {
        public static string StaticTriggerTypeId = "ScheduleTrigger";

        public ScheduleTriggerSaveModel()
        {
        }

        public string SerializedName => StaticTriggerTypeId;
        public string TriggerTypeId => StaticTriggerTypeId;
        public string Frequency { get; set; } = "0 8 * * *";
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? SingleRunTime { get; set; }
        public ScheduleTypeEnum ScheduleType { get; set; } = ScheduleTypeEnum.Reoccurring;
        public string StorageId { get; set; } = Utility.CreateId();
        public bool FrequencyAdvancedMode { get; set; }
    }
}
