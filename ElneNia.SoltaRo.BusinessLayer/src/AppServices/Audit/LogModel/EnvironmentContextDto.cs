/*
 * Serialization shape for the environment section of an audit log record: machine, application,
 * hosting type and application identity.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel
{
    [ExcludeFromCodeCoverage]
    public class EnvironmentContextDto
    {
        public string MachineName { get; set; }
        public string Application { get; set; }
        public string HostingType { get; set; }
        public string ApplicationIdentity { get; set; }
    }
}
