using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// The part of a job configuration that travels through the pending-job queue; the runner
    /// reads the full configuration from the remote job store by ExecutionId.
    /// </summary>
    public class JobInfoConfigurationHeader
    {
        public string CustomerId { get; set; }
        public string WorkspaceId { get; set; }
        public string ExecutionId { get; set; }
        public string Name { get; set; }
        public InvocationMethodEnum InvocationMethod { get; set; }
        public DateTime Created { get; set; }
        public bool VerboseLogging { get; set; }
        public bool TraceLogging { get; set; }
    }
}
