/*
 * Returns the customer storage container token as a string.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    public interface ICustomerSecureTokenService
    {
        string GetCustomerStorageContainerToken();
    }
}
