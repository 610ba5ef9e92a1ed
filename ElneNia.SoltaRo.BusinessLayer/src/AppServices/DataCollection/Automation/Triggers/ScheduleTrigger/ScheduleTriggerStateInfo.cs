/*
 * Tick queued by TriggerRoutingService's timer callback; it carries empty invoker ids, so the
 * recorded activity names nobody.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger
{

    public class ScheduleTriggerStateInfo : ITriggerStateInfo
    {
        public DateTime CurrentTime { get; } = DateTime.Now;

        public string TriggerTypeId => ScheduleTriggerSaveModel.StaticTriggerTypeId;
		public string InvokeContactId => string.Empty;
		public string InvokeUserAccountId => string.Empty;
	}
}
