/*
 * Resolves the current customer's storage container token by appending "-blob-container-sas" to
 * the customer id read once at construction, then looking that name up through the secure token
 * service.
 */
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;

public class CustomerSecureTokenService : ICustomerSecureTokenService
{
	private readonly ISecureTokenService _secureTokenService;
	private string _customerId;

	public CustomerSecureTokenService(ICustomerInfoProvider customerInfoProvider, ISecureTokenService secureTokenService)
	{
		this._secureTokenService = secureTokenService;
		this._customerId = customerInfoProvider.CustomerId;
	}

	public string GetCustomerStorageContainerToken()
	{
		string token = this._customerId + "-blob-container-sas";
		return _secureTokenService.GetToken(token);
	}
}
