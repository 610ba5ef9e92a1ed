/*
 * A Serilog enricher whose Enrich method adds nothing, leaving each log event unchanged.
 */
using Serilog.Core;
using Serilog.Events;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Utils
{
    internal class AuditLogFileEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent le, ILogEventPropertyFactory lepf) { }
    }
}
