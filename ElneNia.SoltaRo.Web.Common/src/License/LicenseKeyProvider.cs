/*
 * Contracts for server licensing: the disposable provider returns the licensing service and
 * current license, checks for automatic reactivation and raises OnLicenseUpdated; the license
 * exposes access, contact details, messages and user count.
 */
using AlmeFen.Client.Service;
using System;

namespace ElneNia.SoltaRo.Web.Common.UI.License
{
    public interface IServerLicenseProvider : IDisposable
    {
        ILicensingService GetLicensingService();
        ICWServerLicense GetLicense();
        void CheckForAutomaticReactivate();
        event Action OnLicenseUpdated;
    }

    public interface ICWServerLicense
	{
		bool AllowAccess { get; }
		string LicenseKey { get; }
		string ContactName { get; }
		string ContactCompany { get; }
		string ContactEmail { get; }
		string LicenseValidityMessage { get; }
		string UpdateLicenseMessage { get; }
		string ValidityWarningMessage { get; }
		int UserCount { get; }
	}
}
