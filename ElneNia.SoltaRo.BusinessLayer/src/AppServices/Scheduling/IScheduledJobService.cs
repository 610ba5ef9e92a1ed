/*
 * Single asynchronous entry point that checks the stored schedules.
 */
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

public interface IScheduledJobService
{
    Task CheckSchedules();
}
