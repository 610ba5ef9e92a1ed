/*
 * Shape of one stored audit entry as returned by GetLogEntries. It bundles the environment, user,
 * object and trace data that BaseAuditService pushes when writing.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository
{
    public class AuditLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public EnvironmentContextDto Environment { get; set; }
        public UserContextDto User { get; set; }
        public ObjectContextDto ObjectContext { get; set; }
        public List<AuditTraceMessageDto> TraceMessages { get; set; }
    }
}
