/*
 * Serialization shape for the user section of an audit log record: customer, user, transaction and
 * source.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel
{
    [ExcludeFromCodeCoverage]
    public class UserContextDto
    {
        public string? CustomerId { get; set; }
        public string? UserId { get; set; }
        public string? TransactionId { get; set; }
        public string? Source { get; set; }
    }
}
