/*
 * Wraps a license for the client side and decides which entitlement tier it grants, with recipient
 * limits, from its module checks and the UserCount option. The constructor sets the tier and limit
 * properties first and then builds the three messages, which read those properties, so that order
 * must be kept. AllowAccess is true only when the license allows access and one of the listed
 * modules is present.
 */
using AlmeFen.Client.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

public class RWClientLicense : IRWClientLicense
{
	private readonly ILicenseDto _license;
	/// <summary>
	/// Stays false unless a recognized module is found, including when the license denies access.
	/// </summary>
	private readonly bool _validLicenseType;

	public bool HasLicenseKey => _license.HasLicenseKey;
	public bool AllowAccess => _validLicenseType && _license.AllowAccess;
	public string LicenseKey => _license.LicenseKey;

	public string ContactName => _license.ContactName;
	public string ContactCompany => _license.ContactCompany;
	public string ContactEmail => _license.ContactEmail;

	public string LicenseValidityMessage { get; }
	public string UpdateLicenseMessage { get; }
	public string ValidityWarningMessage { get; }
	public bool IsDistributionRecipientsAllowed { get; }
	public bool IsDistributionRecipientsLimited { get; }
	public int DistributionRecipientsLimitCount { get; }
	public SoltaRoLicenseTypeEnum SoltaRoLicenseType { get; }

	public RWClientLicense(ILicenseDto license)
	{
		_license = license;
		
		if (!_license.AllowAccess)
		{
			SoltaRoLicenseType = SoltaRoLicenseTypeEnum.None;
			IsDistributionRecipientsAllowed = false;
			IsDistributionRecipientsLimited = false;
			DistributionRecipientsLimitCount = 0;
		}
		else if (_license.CheckAccessToModule("tierStandard") ||
		         _license.CheckAccessToModule("tierRecipientBased") ||
		         _license.CheckAccessToModule("baseAccess"))
		{
			SoltaRoLicenseType = SoltaRoLicenseTypeEnum.Standard;
			IsDistributionRecipientsAllowed = true;
			// A missing or non-numeric UserCount returns -1, which means unlimited. A value of
			// "50" makes the tier limited to 50, and "0" limits it to 0.
			IsDistributionRecipientsLimited = GetDistributionRecipientsLimit(-1) >= 0;
			DistributionRecipientsLimitCount = GetDistributionRecipientsLimit(-1);
			_validLicenseType = true;
		}
		else
		{
			SoltaRoLicenseType = SoltaRoLicenseTypeEnum.None;
			IsDistributionRecipientsAllowed = false;
			// Access is allowed but no recognized module was found, so recipients are treated as
			// limited to zero.
			IsDistributionRecipientsLimited = true;
			DistributionRecipientsLimitCount = 0;
			_validLicenseType = false;
		}
		
		LicenseValidityMessage = GetLicenseValidityMessage();
		UpdateLicenseMessage = GetUpdateLicenseMessage();
		ValidityWarningMessage = GetValidityWarningMessage();
		var recipientLimit = GetRecipientsLimitMessage();
	}

	private string GetLicenseValidityMessage()
	{
		if (!_license.AllowAccess)
		{
			return "SoltaRo requires a license.";
		}

		if (SoltaRoLicenseType == SoltaRoLicenseTypeEnum.Standard)
		{
			if (_license.LicenseTypeName == LicenseTypeEnum.Trial)
			{
				if (IsDistributionRecipientsLimited)
				{
					return $"Trial valid for {GetRecipientsLimitMessage()} recipients until " +
					       _license.Expiration.ToShortDateString() + ".";
				}

				return $"Trial valid until " + _license.Expiration.ToShortDateString() + ".";
			}

			if (_license.LicenseTypeName == LicenseTypeEnum.SubscriptionStandard)
			{
				if (IsDistributionRecipientsLimited)
				{
					return $"Subscription valid for {GetRecipientsLimitMessage()} recipients until " +
					       _license.Expiration.ToShortDateString() + ".";
				}

				return $"Subscription valid until " + _license.Expiration.ToShortDateString() + ".";
			}

			if (IsDistributionRecipientsLimited)
			{
				return $"License valid for {GetRecipientsLimitMessage()} recipients.";
			}

			return "License valid.";
		}

		// Reached when access is allowed but no recognized module was found, since the tier then
		// stays None.
		return "SoltaRo requires a license (unknown license entitlement).";
	}

	private string GetUpdateLicenseMessage()
	{
		// Decided by whether a key exists, so a license with a key but no access is offered an
		// update rather than key entry.
		if (!_license.HasLicenseKey)
		{
			return $"Enter license key...";
		}

		return $"Update license now...";
	}

	private string GetValidityWarningMessage()
	{
		if (!_license.AllowAccess)
		{
			if(!string.IsNullOrEmpty(_license.LicenseStatusDetails))
			{
				return _license.LicenseStatusDetails;				
			}
			return "Missing or invalid license";
		}

		// The data-validity warning takes precedence over the expiry and entitlement warnings.
		// Expiry warnings begin at 60 days or less.
		if (_license.DataValidExpiresDays < 60)
		{
			return $"License must be renewed by " + _license.DataValidUntil.ToShortDateString() + ".";
		}

		if (_license.LicenseTypeName == LicenseTypeEnum.Trial && _license.ExpirationsDays <= 60)
		{
			return $"Trial expires in {_license.ExpirationsDays} days.";
		}

		else if (_license.LicenseTypeName == LicenseTypeEnum.SubscriptionStandard && _license.ExpirationsDays <= 60)
		{
			return $"Subscription expires in {_license.ExpirationsDays} days.";
		}

		// Reached only when no renewal or expiry warning applies.
		if (!_validLicenseType)
		{
			return "Invalid license missing entitlement. Contact support@vendor.example";
		}

		return string.Empty;
	}

	private string GetRecipientsLimitMessage()
	{
		// Without a limit the count is -1 or 0, so the text "unlimited" is shown instead of the
		// number.
		if (!IsDistributionRecipientsLimited)
		{
			return "unlimited";
		}

		return DistributionRecipientsLimitCount.ToString();
	}

	private int GetDistributionRecipientsLimit(int defaultValue)
	{
		// Reads the same UserCount option as CWServerLicense, but here the caller picks the
		// fallback instead of 1.
		var userCountAsString = _license.Options?.Find(x => x.Name == "UserCount")?.Value;
		if (!int.TryParse(userCountAsString, out var count))
		{
			return defaultValue;
		}

		return count;
	}
}
