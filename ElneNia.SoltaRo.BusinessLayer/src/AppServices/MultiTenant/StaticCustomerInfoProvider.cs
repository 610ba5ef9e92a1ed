using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;

/// <summary>
/// This could be used by any custom desktop applications to hard code the ID of the customer
/// For example. this is used by the JobRig application when running a distributed job
/// Because the injected CustomerID would be the one connected to the parent app while debugging
/// </summary>
public class StaticCustomerInfoProvider : ICustomerInfoProvider
{
    private readonly ILogger<ICustomerInfoProvider> _logger;

    public string CustomerId { get; set; }

    public StaticCustomerInfoProvider(ILogger<ICustomerInfoProvider> logger)
    {
        CustomerId = string.Empty;
        _logger = logger.GetLoggerOrDefault<ICustomerInfoProvider>();
        _logger.LogConstruction(this);
    }

    public CustomerAccountEntry GetCustomerInfo()
    {
        // Only CustomerId is usable here; callers must not rely on customer account details from
        // this provider.
        throw new NotImplementedException("GetCustomerInfo is not available");
    }
}
