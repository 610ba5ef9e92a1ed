/*
 * Holds four job-queuing values typed dynamic, each null until set and never type-checked here.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    public class Jobqueuing
    {
        public dynamic Enable { get; set; }
        public dynamic ThreadSleepTime { get; set; }
        public dynamic ThreadPoolSize { get; set; }
        public dynamic MaxWaitTime { get; set; }
    }
}
