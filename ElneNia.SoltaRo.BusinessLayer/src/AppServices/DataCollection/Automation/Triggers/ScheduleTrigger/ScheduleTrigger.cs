/*
 * Evaluates a cron-based or one-off schedule each time a schedule tick reaches it and decides
 * whether the owning automation task fires. Fields are copied from ScheduleTriggerSaveModel and
 * written back through ToSaveModel. CheckTrigger keeps its memory of past runs in the project's
 * trigger storage bag keyed by StorageId, under LastRunTime and LastSingleRunTime. GetDescription
 * and GetNextRunTime only read the fields and turn any error into a fallback value.
 */
using System;
using System.Linq;
using Cronos;
using CronExpressionDescriptor;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger
{
	public class ScheduleTrigger : IDataCollectionTrigger
	{
		public ScheduleTrigger(ScheduleTriggerSaveModel saveModel)
		{
			Frequency = saveModel.Frequency;
			StartDate = saveModel.StartDate;
			EndDate = saveModel.EndDate;
			SingleRunTime = saveModel.SingleRunTime;
			ScheduleType = saveModel.ScheduleType;
            StorageId = saveModel.StorageId;
            FrequencyAdvancedMode = saveModel.FrequencyAdvancedMode;
        }
		public string TriggerTypeId => ScheduleTriggerSaveModel.StaticTriggerTypeId;
		public string Frequency { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
		public DateTime? SingleRunTime { get; set; }
		public ScheduleTypeEnum ScheduleType { get; set; }
        public string StorageId { get; set; }
        public bool FrequencyAdvancedMode { get; set; }

        public ITriggerSaveModel ToSaveModel()
		{
			return new ScheduleTriggerSaveModel
			{
				Frequency = Frequency,
				StartDate = StartDate,
				EndDate = EndDate,
				SingleRunTime = SingleRunTime,
				ScheduleType = ScheduleType,
				StorageId = StorageId,
                FrequencyAdvancedMode = FrequencyAdvancedMode
			};
		}
		public string GetDisplayName()
		{
			return "Schedule Trigger";
		}

		public string GetDescription()
		{
			try
			{
				if (ScheduleType == ScheduleTypeEnum.SingleOccurrence)
				{
					if (SingleRunTime == null)
					{
						return "Schedule: Not specified...";
					}
					return "Schedule: Once at " + SingleRunTime.ToString();

				}
				else
				{
					if (string.IsNullOrEmpty(Frequency))
					{
						return "Schedule: Not specified...";
					}
                        
					// Parsed only so an invalid expression throws into the catch below and yields
					// "Not specified" instead of a description.
					var expression = CronExpression.Parse(Frequency);
					var description = ExpressionDescriptor.GetDescription(Frequency);
					if (StartDate != null)
					{
						if (EndDate != null)
						{
							description += " from " + StartDate.ToString() + " to " + EndDate.ToString();
						}
						else
						{
							description += " beginning after " + StartDate.ToString();
						}
					}
					else if (EndDate != null)
					{
						description += " ending by " + EndDate.ToString();
					}
					return "Schedule: " + description;
				}
			}
			catch (Exception)
			{
				return "Schedule: Not specified...";
			}
		}

		public ITriggerContextInfo? CheckTrigger(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger)
		{
			if (stateInfo is not ScheduleTriggerStateInfo)
			{
				return null;
			}
			// Checked before the schedule type, so a single-occurrence trigger also needs a
			// non-empty Frequency to fire.
			if (string.IsNullOrEmpty(Frequency))
			{
				return null;
			}
			var now = DateTime.Now;
			try
			{
				var storageBag = triggerStorageService.GetStorageBag(projectId, StorageId);
				if (ScheduleType == ScheduleTypeEnum.Reoccurring)
				{
					if ((StartDate != null && now < StartDate) || (EndDate != null && now > EndDate))
					{
						return null;
					}

					var lastRecordedRunTimeString = storageBag.GetProperty("LastRunTime", "");
					// The first tick, or a stored value that no longer parses, only seeds the
					// baseline and never fires; the value is text in the current culture's format.
					if (string.IsNullOrEmpty(lastRecordedRunTimeString) || !DateTimeOffset.TryParse(lastRecordedRunTimeString, out var lastRecordedRunTime))
					{
						storageBag.SetProperty("LastRunTime", now.ToString());
						triggerStorageService.SetStorageBag(projectId, StorageId, storageBag);
						return null;
					}
					var expression = CronExpression.Parse(Frequency);

					DateTimeOffset? nextRunTime;
					try
					{
						nextRunTime = expression.GetNextOccurrence(lastRecordedRunTime, TimeZoneInfo.Local);
						// When no occurrence follows the recorded time, the search restarts from
						// now.
						if (nextRunTime == null)
						{
							nextRunTime = expression.GetNextOccurrence((DateTimeOffset)now, TimeZoneInfo.Local);
							if (nextRunTime == null)
							{
								return null;
							}
						}
					}
					catch (Exception)
					{
						return null;
					}
					// With "0 8 * * *", a last run of 07:59 and a tick at 08:00:30, the next run
					// is 08:00, which is not after now, so the run is due.
					if (DateTimeOffset.Compare((DateTimeOffset)nextRunTime, now) > 0)
					{
						return null;
					}
					// Saved before the lag check so a due run is consumed either way: a host down
					// from 07:50 to 09:00 gives a 60-minute lag, stores 09:00 and does not fire;
					// the next due run is 08:00 the following day.
					storageBag.SetProperty("LastRunTime", now.ToString());
					triggerStorageService.SetStorageBag(projectId, StorageId, storageBag);
					if (((DateTimeOffset)now - (DateTimeOffset)nextRunTime).TotalMinutes > 30)
					{
						return null;
						//it has been a while since our last run, we don't want to trigger anything because it would mean lots of emails or something if we reset
						//expected we were hosting then turned it off for a while and turned it on again
					}
					return new ScheduleTriggerContextInfo(stateInfo, projectId);
				}
				else if (ScheduleType == ScheduleTypeEnum.SingleOccurrence)
				{
					if (SingleRunTime == null)
					{
						return null;
					}
					var lastRecordedSingleRunTimeString = storageBag.GetProperty("LastSingleRunTime", "");
					// Compares text forms, so changing SingleRunTime to a new value re-arms the
					// trigger.
					if (lastRecordedSingleRunTimeString == SingleRunTime.ToString())
					{
						return null;
					}

					// No lag limit applies here, so a single run time long in the past still fires
					// once on the next tick.
					if (DateTime.Compare((DateTime)SingleRunTime, now) > 0)
					{
						return null;
					}
					storageBag.SetProperty("LastSingleRunTime", SingleRunTime.ToString());
					storageBag.SetProperty("LastRunTime", now.ToString());
					triggerStorageService.SetStorageBag(projectId, StorageId, storageBag);

					return new ScheduleTriggerContextInfo(stateInfo, projectId);
				}
			}
			catch (Exception)
			{
			}
			// Exceptions from storage access or cron parsing are swallowed and end here as no
			// fire.
			return null;
		}

		public DateTime? GetNextRunTime(DateTime? lastRecordedRunTime)
		{
			try
			{
				if (string.IsNullOrEmpty(Frequency))
				{
					return null;
				}

				var expression = CronExpression.Parse(Frequency);
				// A null last run means the next occurrence is computed from now; ToUniversalTime
				// treats a value of Unspecified kind as local time.
				var referenceTime = lastRecordedRunTime != null ? ((DateTime)lastRecordedRunTime).ToUniversalTime() : DateTime.UtcNow;
				var nextRunTime = expression.GetNextOccurrence(referenceTime, TimeZoneInfo.Local);

				if (nextRunTime == null)
				{
					nextRunTime = expression.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Local);
				}

				if (nextRunTime == null)
				{
					return null;
				}

				// Converted back so callers get local time.
				return nextRunTime.Value.ToLocalTime();
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
