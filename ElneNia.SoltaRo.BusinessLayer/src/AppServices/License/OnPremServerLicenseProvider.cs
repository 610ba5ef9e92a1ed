/*
 * Supplies the server license from a locally stored, encrypted license managed by a licensing
 * service built once in the constructor. License updates travel through the customer event
 * service. The licensing service's update is broadcast under a fixed event name, and the broadcast
 * handler raises OnLicenseUpdated, so without a customer event service the event never fires.
 * GetLicense goes through GetLicensingService, which re-initializes the service when more than 24
 * hours have passed since the last check. Reactivation runs in the background and discards any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;
using AlmeFen.Client.Service;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

public class OnPremServerLicenseProvider : IServerLicenseProvider
{
	private readonly IMachineHashServiceFactory _machineHashServiceFactory;
	private readonly ILicenseStorageServiceFactory _licenseStorageServiceFactory;
	private readonly ICustomerEventService _customerEventService;
	private readonly ILogger _logger;
	private readonly ILicensingService _licensingService;
	private DateTime _timeOfLastCheck;
	
	public event Action OnLicenseUpdated;

	public OnPremServerLicenseProvider(
		IMachineHashServiceFactory machineHashServiceFactory,
		ILicenseStorageServiceFactory licenseStorageServiceFactory,
		ICustomerEventService customerEventService = null,
		ILogger<IServerLicenseProvider> logger = null)
	{
		_machineHashServiceFactory = machineHashServiceFactory;
		_licenseStorageServiceFactory = licenseStorageServiceFactory;
		_customerEventService = customerEventService;
		_logger = LogUtils.GetLoggerOrDefault<IServerLicenseProvider>(logger);
		
		// The handler is attached before Initialize runs, so an update raised during
		// initialization would already be forwarded.
		_licensingService = GetLicensingServiceInternal();
		_licensingService.OnLicenseUpdated += OnLicensingServiceOnOnLicenseUpdated;
		_licensingService.Initialize();
		_timeOfLastCheck = DateTime.Now;
		
		_logger.LogConstruction(this);
		
		if (_customerEventService != null)
		{
			_customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
		}
	}

	private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
	{
		if (eventName == "IServerLicenseProvider.OnLicenseUpdated")
		{
			OnLicenseUpdated?.Invoke();
		}
	}

	private void OnLicensingServiceOnOnLicenseUpdated()
	{
		_customerEventService?.InvokeEvent("IServerLicenseProvider.OnLicenseUpdated", null);
	}

	public ILicensingService GetLicensingService()
	{
		// Re-initializes only after more than 24 hours: 24.5 hours since the last check triggers
		// it, exactly 24 does not. The timestamp then resets, so the next refresh is another day
		// away.
		if ((DateTime.Now - _timeOfLastCheck).TotalHours > 24)
		{
			_licensingService.Initialize();
			_timeOfLastCheck = DateTime.Now;
		}
		
		return _licensingService;
	}

	public void CheckForAutomaticReactivate()
	{
		// Returns at once. The activation runs on a background task, and its outcome is never
		// reported to the caller.
		Task.Factory.StartNew(async () =>
		{
			try
			{
			    var licensingService = _licensingService;
				var license = licensingService.License;
				// Reactivates only non-enterprise licenses that already hold a key. The stored
				// contact details are trimmed first, and null values stay null.
				if (!license.IsEnterpriseFile && license.HasLicenseKey)
				{
					await licensingService.AutomaticActivate(license.LicenseKey?.Trim(),
						license.ContactName?.Trim(),
						license.ContactEmail?.Trim(),
						license.ContactCompany?.Trim(),
						string.Empty,
						new Dictionary<string, string>());
				}
			}
			catch (Exception)
			{
				/* wonky due to unknown outcome */
			}
		});
	}

	public ICWServerLicense GetLicense()
	{
		return new CWServerLicense(GetLicensingService().License);
	}

	private ILicensingService GetLicensingServiceInternal()
	{
		const string assetName = "CW";
		const string friendlyName = "SoltaRo";
		var intLicenseAssembly = GetType().Assembly;

		var productInfoService = new ProductInfoService(intLicenseAssembly, assetName, friendlyName);

		var licDirPath = Path.Combine(Utility.GetCodeBasePath(), "License");
		if (!Directory.Exists(licDirPath))
		{
			Directory.CreateDirectory(licDirPath);
		}

		var machineHashService = _machineHashServiceFactory.CreateInstance();

		var options = new LicenseCheckOptions
		{
			AutoRenew = false
		};

		if (Globals.ApplicationMode is ApplicationModeEnum.Cluster or ApplicationModeEnum.SaaSMultiTenant)
		{
			// we don't want to check computer ID on these deployments because the virtual machine ID is constantly changing
			options.CheckMachineHashMatches = false;
		}

		// The machine hash serves as the encryption password, so stored license data only decrypts
		// on a machine with the same hash.
		var encryptionService = new AltEncryptionService(machineHashService);
		var licenseStorageService = _licenseStorageServiceFactory.CreateInstance(encryptionService);
		var activationService = new ActivationService();

		return new LicensingService(
			licenseStorageService,
			activationService,
			machineHashService,
			productInfoService,
			options);
	}

	public void Dispose()
	{
		// Detaches from the licensing service so its later updates are no longer broadcast.
		_licensingService.OnLicenseUpdated -= OnLicensingServiceOnOnLicenseUpdated;
	}
}
