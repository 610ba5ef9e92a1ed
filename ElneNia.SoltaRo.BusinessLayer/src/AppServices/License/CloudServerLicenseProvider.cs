/*
 * Builds the server license from customer information supplied by the customer info provider, not
 * from a local license file. GetLicense sorts the license by type and days to expiry into one
 * validity message and hands the result to CWServerLicense. GetLicensingService throws, the update
 * event keeps no subscribers and reactivation does nothing, so GetLicense is the only member that
 * yields data.
 */
using System;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using AlmeFen.Client.Model;
using AlmeFen.Client.Service;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

public class CloudServerLicenseProvider : IServerLicenseProvider
{
    private readonly ICustomerInfoProvider _customerInfoProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Add and remove keep no handler, so subscribing has no effect and no handler is ever called.
    /// </summary>
    public event Action OnLicenseUpdated
    {
        add {  }
        remove { }
    }
    
    public CloudServerLicenseProvider(ICustomerInfoProvider customerInfoProvider, ILogger<IServerLicenseProvider> logger = null)
    {
        _customerInfoProvider = customerInfoProvider;
        _logger = LogUtils.GetLoggerOrDefault<IServerLicenseProvider>(logger);
        
        _logger.LogConstruction(this);
    }

    public ILicensingService GetLicensingService()
    {
        _logger.LogCall(this, null);
        
        throw new NotSupportedException();
    }

    public ICWServerLicense GetLicense()
    {
        _logger.LogCall(this, null);
        
        var licenseInfo = _customerInfoProvider.GetCustomerInfo();
        
        // TimeSpan.Days truncates toward zero. An expiry 10.7 days away gives 10. An expiry 12
        // hours past gives 0, which still reads as expiring rather than expired.
        var days = (licenseInfo.LicenseExpirationDate - DateTime.Now).Days;
        
        string licenseValidityMessage;

        if (licenseInfo.LicenseType == LicenseTypeEnum.NotActivated)
        {
            licenseValidityMessage = "No Access";
        }
        else if (licenseInfo.LicenseType == LicenseTypeEnum.Trial)
        {
            licenseValidityMessage = $"Trial - Expires in {days} days.";
        }
        else if (days < 31 && days >= 0)
        {
            licenseValidityMessage = $"Subscription - Expires in {days} days.";
        }
        else if (days < 0)
        {
            licenseValidityMessage = "Subscription Expired on " +
                                     licenseInfo.LicenseExpirationDate.ToShortDateString() + ".";
            
            // Only this branch disables access; the other branches pass LicenseEnabled through as
            // the provider reported it. Every type other than NotActivated and Trial falls into
            // the subscription branches.
            licenseInfo.LicenseEnabled = false;
        }
        else
        {
            licenseValidityMessage = "Subscription - Expires on " +
                                     licenseInfo.LicenseExpirationDate.ToShortDateString() + ".";
        }

        return new CWServerLicense(
            licenseInfo.LicenseEnabled,
            licenseInfo.LicenseKey,
            string.Empty,
            licenseInfo.Name,
            string.Empty,
            licenseInfo.UserCount,
            licenseValidityMessage,
            string.Empty,
            string.Empty);
    }

    public void CheckForAutomaticReactivate()
    {
        
    }

    public void Dispose()
    {
        _logger.LogDisposal(this);
    }
}
