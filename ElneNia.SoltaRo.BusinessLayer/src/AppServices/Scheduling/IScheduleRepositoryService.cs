/*
 * Stores scheduled items by string id, together with the global scheduler settings.
 * AddUpdateSchedule covers both insert and update, and UpgradeSchedules receives its job database
 * service as an argument.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.Database;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling
{
    public interface IScheduleRepositoryService
    {
        ScheduledItem GetSchedule(string id);
        List<ScheduledItem> GetSchedules();
        void AddUpdateSchedule(ScheduledItem schedule);
        void DeleteSchedule(string id);
        SchedulerSettings GetSchedulerSettings();
        void SetSchedulerSettings(SchedulerSettings settings);
        void UpgradeSchedules(IJobDatabaseServiceRw jobDatabaseServiceRw);
    }
}
