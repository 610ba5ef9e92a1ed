/*
 * Carries the customer, user and transaction identifiers as settable strings.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    public interface IUserContext
    {
        string CustomerId { get; set; }
        string UserId { get; set; }
        string TransactionId { get; set; }
    }
}
