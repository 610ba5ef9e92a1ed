/*
 * Turns license data into a read-only summary for the server UI: the access flag, key, contact
 * details, user count and three display messages. The first constructor derives everything from a
 * license object and computes the messages before copying fields. The second constructor takes
 * finished values from a caller that builds its own messages. The message helpers read only the
 * license passed to them, not instance state, so their order in the constructor does not matter.
 */
using ElneNia.SoltaRo.Web.Common.UI.License;
using AlmeFen.Client.Model;
using System;
using ElneNia.SoltaRo.Plugin.Common.Models;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

public class CWServerLicense : ICWServerLicense
{
	public bool AllowAccess { get; }
	public string LicenseKey { get; }

	public string ContactName { get; }
	public string ContactCompany { get; }
	public string ContactEmail { get; }
	private DateTime Expiration { get; set; }
	public int UserCount { get; }

	public string LicenseValidityMessage { get; }
	public string UpdateLicenseMessage { get; }
	public string ValidityWarningMessage { get; }

    public CWServerLicense(ILicenseDto license)
	{
		LicenseValidityMessage = GetLicenseValidityMessage(license);
		UpdateLicenseMessage = GetUpdateLicenseMessage(license);
		ValidityWarningMessage = GetValidityWarningMessage(license);

		AllowAccess = license.AllowAccess;
		LicenseKey = license.LicenseKey;

		ContactName = license.ContactName;
		ContactCompany = license.ContactCompany;
		ContactEmail = license.ContactEmail;

		Expiration = license.Expiration;

		// Options may be null or lack a "UserCount" entry. Either way the string is null, TryParse
		// fails and UserCount stays 1. A value of "25" gives 25, while "abc" also falls back to 1.
		var userCountAsString = license.Options?.Find(x => x.Name == "UserCount")?.Value;
		UserCount = 1;

		if (int.TryParse(userCountAsString, out int count))
		{
			UserCount = count;
		}
	}
	
	/// <summary>
	/// Used by CloudServerLicenseProvider, which builds its own validity message and passes empty
	/// strings for the other two messages.
	/// </summary>
	public CWServerLicense(bool allowAccess, string licenseKey, string contactName, string contactCompany, string contactEmail, int userCount, string licenseValidityMessage, string updateLicenseMessage, string validityWarningMessage)
	{
		AllowAccess = allowAccess;
		LicenseKey = licenseKey;

		ContactName = contactName;
		ContactCompany = contactCompany;
		ContactEmail = contactEmail;
		
		UserCount = userCount;

		LicenseValidityMessage = licenseValidityMessage;
		UpdateLicenseMessage = updateLicenseMessage;
		ValidityWarningMessage = validityWarningMessage;
	}

	private string GetLicenseValidityMessage(ILicenseDto license)
	{
		if (!license.AllowAccess)
		{
			return "SoltaRo requires a license.";
		}

		if (license.LicenseTypeName == LicenseTypeEnum.Trial)
		{
			return $"Trial valid until " + license.Expiration.ToShortDateString() + ".";
		}

		if (license.LicenseTypeName == LicenseTypeEnum.SubscriptionStandard)
		{
			return $"Subscription valid until " + license.Expiration.ToShortDateString() + ".";
		}

		return "License valid.";
	}

	private string GetUpdateLicenseMessage(ILicenseDto license)
	{
		if (!license.AllowAccess)
		{
			return $"Enter license key...";
		}

		return $"Update license now...";
	}

	private string GetValidityWarningMessage(ILicenseDto license)
	{
		if (!license.AllowAccess)
		{
			return "Missing or invalid license: " + license.LicenseStatusDetails;
		}

		// The data-validity check comes first. A trial with 10 days left but DataValidExpiresDays
		// of 30 shows the renewal date, not the trial countdown. Expiry warnings start at 60 days
		// or less, and 61 days yields an empty string.
		if (license.DataValidExpiresDays < 60)
		{
			return $"License must be renewed by " + license.DataValidUntil.ToShortDateString() + ".";
		}

		if (license.LicenseTypeName == LicenseTypeEnum.Trial && license.ExpirationsDays <= 60)
		{
			return $"Trial expires in {license.ExpirationsDays} days.";
		}

		else if (license.LicenseTypeName == LicenseTypeEnum.SubscriptionStandard && license.ExpirationsDays <= 60)
		{
			return $"Subscription expires in {license.ExpirationsDays} days.";
		}

		return string.Empty;
	}
}
