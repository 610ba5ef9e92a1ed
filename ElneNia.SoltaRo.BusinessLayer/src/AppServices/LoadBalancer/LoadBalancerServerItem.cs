using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer
{
    /// <summary>
    /// The parameterless constructor leaves LastRestart at DateTime.MinValue, while the named one
    /// stamps the current local time.
    /// </summary>
    public class LoadBalancerServerItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ActiveVersion { get; set; }

        /// <summary>
        /// Indicates whether or not this instance is ready for work.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The maximum number of routes which can run in parallel.
        /// </summary>
        public int MaxJobs { get; set; } = 4;

        /// <summary>
        /// The last known check-in time.
        /// </summary>
        public DateTime LastPing { get; set; }

        /// <summary>
        /// Used to track active sessions so unreleased routes can be marked as cancelled.
        /// </summary>
        public DateTime LastRestart { get; set; }

        public LoadBalancerServerItem(string id, string name)
        {
            Id = id;
            Name = name;
            // Local time is used here, so servers in different time zones record LastRestart
            // values that cannot be compared directly.
            LastRestart = DateTime.Now;
        }

        public LoadBalancerServerItem()
        {
        }
    }
}
