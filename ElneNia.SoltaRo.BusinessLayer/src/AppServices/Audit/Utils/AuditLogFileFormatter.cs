using System.IO;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Utils
{
    /// <summary>
    /// Writes each audit event as one JSON line: "@t" the timestamp, "@m" the rendered message,
    /// "@l" the level, "@x" an exception, then every property (Message, Environment, User,
    /// ObjectContext, Trace...) by its own name, as the audit repository reads the lines back.
    /// </summary>
    public class AuditLogFileFormatter : ITextFormatter
    {
        private readonly JsonValueFormatter _valueFormatter;

        public AuditLogFileFormatter(JsonValueFormatter valueFormatter)
        {
            _valueFormatter = valueFormatter ?? new JsonValueFormatter(null);
        }

        public void Format(LogEvent logEvent, TextWriter output)
        {
            output.Write("{\"@t\":\"");
            output.Write(logEvent.Timestamp.ToString("O"));
            output.Write("\",\"@m\":");
            JsonValueFormatter.WriteQuotedJsonString(logEvent.MessageTemplate.Render(logEvent.Properties), output);
            output.Write(",\"@l\":\"");
            output.Write(logEvent.Level);
            output.Write('"');
            if (logEvent.Exception != null)
            {
                output.Write(",\"@x\":");
                JsonValueFormatter.WriteQuotedJsonString(logEvent.Exception.ToString(), output);
            }

            foreach (var property in logEvent.Properties)
            {
                output.Write(',');
                JsonValueFormatter.WriteQuotedJsonString(property.Key, output);
                output.Write(':');
                _valueFormatter.Format(property.Value, output);
            }

            output.WriteLine('}');
        }
    }
}
