/*
 * Identifies the user, customer and transaction for an audit scope.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    public class UserContext: IUserContext
    {
        public string CustomerId { get; set; }
        public string UserId { get; set; }
        public string TransactionId { get; set; }
    }
}
