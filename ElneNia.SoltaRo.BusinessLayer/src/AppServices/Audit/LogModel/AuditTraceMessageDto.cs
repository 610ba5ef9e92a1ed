/*
 * Serialization shape for one trace entry of an audit log record: its message text and source.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel
{
    [ExcludeFromCodeCoverage]
    public class AuditTraceMessageDto
    {
        public string? Message { get; set; }
        public string? Source { get; set; }
    }
}
