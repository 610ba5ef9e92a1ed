/*
 * Finds the account entry whose CustomerId matches the settable CustomerId property. It fetches
 * all accounts on the first GetCustomerInfo call and caches the match, so CustomerId should be set
 * before that call.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class CloudStaticCustomerInfoProvider : ICustomerInfoProvider
{
    private readonly IApplicationDataService _applicationDataService;
    private readonly ILogger<ICustomerInfoProvider> _logger;

    public string CustomerId { get; set; }
    /// <summary>
    /// Stays null until a match is found; after that, changes to CustomerId no longer affect the
    /// result.
    /// </summary>
    private CustomerAccountEntry _customerAccount;

    public CloudStaticCustomerInfoProvider(IApplicationDataService applicationDataService, ILogger<ICustomerInfoProvider> logger)
    {
        _applicationDataService = applicationDataService;
        CustomerId = string.Empty;

        _logger = LogUtils.GetLoggerOrDefault<ICustomerInfoProvider>(logger);
        _logger.LogConstruction(this);
    }

    public CustomerAccountEntry GetCustomerInfo()
    {
        if (_customerAccount == null)
        {
            // Blocks the caller until the async fetch finishes, so GetCustomerInfo stays
            // synchronous.
            AsyncHelper.RunSync(async () =>
            {
                var list = await _applicationDataService.GetAllCustomerAccounts();
                // If ids repeat, the first match wins. No match throws and leaves the cache null,
                // so the next call fetches again.
                _customerAccount = list.FirstOrDefault(x => x.CustomerId == CustomerId) ??
                                   throw new Exception($"Missing customer info for '{CustomerId}'");
            });
        }

        return _customerAccount;
    }
}
