using System.IO;
using System.Reflection;
using ElneNia.Utils.Static.Enums;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;
using AlmeFen.Client.Service;
using Globals = ElneNia.SoltaRo.Plugin.Common.Utils.Globals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

/// <summary>
/// Builds licensing services that each keep their own license.dat and record.dat in a separate
/// folder, so SoltaRo and Print Reports licenses never share files.
/// </summary>
public class RWLicenseFactory
{
	public ILicensingService GetSoltaRoLicensingService(Assembly licensedAssembly, bool autoRenew = true)
	{
		IProductInfoService productInfoService = new ProductInfoService(licensedAssembly, @"RWC", "SoltaRo");

		var licDirPath = Path.Combine(ElneNia.Utils.Static.Utility.GetCodeBasePath(), "License");
		if (!Directory.Exists(licDirPath)) Directory.CreateDirectory(licDirPath);
		var licensePath = Path.Combine(licDirPath, "license.dat");

		var  machineHashService = new MachineHashService(Path.Combine(licDirPath, "record.dat"));

		LicenseCheckOptions options = new LicenseCheckOptions();
		options.AutoRenew = autoRenew;
		
		var encryptionService = new EncryptionService(machineHashService);
		var licenseStorageService = new LicenseStorageService(licensePath, encryptionService);
		var activationService = new ActivationService();

		return new LicensingService(
			licenseStorageService,
			activationService,
			machineHashService,
			productInfoService,
			options);
	}

	public ILicensingService GetPrintReportsLicensingService(Assembly licensedAssembly)
	{
		IProductInfoService productInfoService = new ProductInfoService(licensedAssembly, @"PR", "Print Reports");

		var licDirPath = Path.Combine(ElneNia.Utils.Static.Utility.GetCodeBasePath(), "PR_License");
		if (!Directory.Exists(licDirPath)) Directory.CreateDirectory(licDirPath);
		var licensePath = Path.Combine(licDirPath, "license.dat");

		var  machineHashService = new MachineHashService(Path.Combine(licDirPath, "record.dat"));

		LicenseCheckOptions options = new LicenseCheckOptions();
		options.AutoRenew = true;
		// Print Reports licenses stay valid across product version changes, while the SoltaRo
		// service keeps the default version check.
		options.CheckVersionChanged = false;
		
		var encryptionService = new EncryptionService(machineHashService);
		var licenseStorageService = new LicenseStorageService(licensePath, encryptionService);
		var activationService = new ActivationService();

		return new LicensingService(
			licenseStorageService,
			activationService,
			machineHashService,
			productInfoService,
			options);
	}

	/// <summary>
	/// Each Has*Access call builds and initializes a new service, so every call reads the license
	/// files again.
	/// </summary>
	public static bool HasPrintReportAccess(Assembly assembly)
	{
		var licenseFactory = new RWLicenseFactory();
		var licenseService = licenseFactory.GetPrintReportsLicensingService(assembly);
		licenseService.Initialize();
		return licenseService.License.AllowAccess;
	}
	
	public static bool HasSoltaRoAccess(Assembly assembly)
	{
		var licenseFactory = new RWLicenseFactory();
		var licenseService = licenseFactory.GetSoltaRoLicensingService(assembly);
		licenseService.Initialize();

		return licenseService.License.AllowAccess;
	}

	/// <summary>
	/// A SoltaRo license is enough on its own; otherwise a Print Reports license must both
	/// allow access and include the "bw" module.
	/// </summary>
	public static bool HasBoostWORQAccess(Assembly assembly)
	{
		if (HasSoltaRoAccess(assembly))
		{
			return true;
		}

		var licenseFactory = new RWLicenseFactory();
		var licenseService = licenseFactory.GetPrintReportsLicensingService(assembly);
		licenseService.Initialize();
		
		if (!licenseService.License.AllowAccess)
		{
			return false;
		}

		return licenseService.License.CheckAccessToModule("bw");
	}
}
