/*
 * Models one license: the response constructor copies server fields, Load validates them against
 * the installed product and this machine and fills the status fields, and the other methods query
 * entitlements and options, enforce access or print a report. CheckLicenseFail and Dump read the
 * status fields, so their results mean something only after Load has run.
 */
using AlmeFen.Client.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlmeFen.Client.Model
{
    /// <summary>
    /// Persisted as JSON, so the status fields are saved too, but Load recomputes them on every
    /// reload.
    /// </summary>
    public class LicenseDto : ILicenseDto
    {
        public string LicenseKey { get; set; }
        public string LicenseCode { get; set; }
        public LicenseTypeEnum LicenseTypeName { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public DateTime Expiration { get; set; }
        public int ExpirationsDays { get; set; }
        public List<LicenseMetasDto> Options { get; set; }
        public List<AccessEntitlementsDto> Entitlements { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactCompany { get; set; }
        public string ContactPhone { get; set; }
        public string Version { get; set; }
        public string MachineHash { get; set; }
        public DateTime DataValidUntil { get; set; }
        public int DataValidExpiresDays { get; set; }
        public LicenseStatusEnum LicenseStatus { get; set; }
        public bool AllowAccess { get; set; }
        public string LicenseStatusDetails { get; set; }
        public bool HasLicenseKey { get; set; }
        public bool IsEnterpriseFile { get; set; }

        /// <summary>
        /// Used by the storage service for a missing or unreadable file; with no key, Load reports
        /// the no-license message.
        /// </summary>
        public LicenseDto()
        {
            LicenseStatus = LicenseStatusEnum.None;
            LicenseStatusDetails = string.Empty;
            HasLicenseKey = false;
        }

        /// <summary>
        /// HasLicenseKey stays false here even when the response has a key; Load recomputes it from
        /// LicenseKey.
        /// </summary>
        public LicenseDto(ActivateResponseDto response)
        {
            LicenseStatus = LicenseStatusEnum.None;
            LicenseStatusDetails = string.Empty;
            HasLicenseKey = false;

            IsEnterpriseFile = response.IsEnterpriseFile;
            LicenseKey = response.LicenseKey;
            LicenseCode = response.LicenseCode;
            ProductName = response.ProductName;
            ProductCode = response.ProductCode;
            // Expiration plays two roles in Load: it is compared with the build date for every
            // type, and with the current time for subscriptions and trials.
            Expiration = response.SupportEnd;
            Options = response.Options;
            Entitlements = response.Entitlements;
            ContactName = response.ContactName;
            ContactEmail = response.ContactEmail;
            ContactCompany = response.ContactCompany;
            ContactPhone = response.ContactPhone;
            Version = response.Version;
            DataValidUntil = response.Expires;
            MachineHash = response.MachineHash;

            // Map from wire format to actual
            if (response.LicenseTypeName == "Perpetual")
                LicenseTypeName = LicenseTypeEnum.Perpetual;
            if (response.LicenseTypeName == "Subscription")
                LicenseTypeName = LicenseTypeEnum.Subscription;
            if (response.LicenseTypeName == "Trial")
                LicenseTypeName = LicenseTypeEnum.Trial;
        }

        /// <summary>
        /// The checks run in order and the first failure wins. Its message goes into
        /// LicenseStatusDetails and access is denied.
        /// </summary>
        public void Load(IMachineHashService machineHashService, IProductInfoService productInfoService, ILicenseCheckOptions options)
        {
            // Any exception in this block, including one from GetMachineHash or the product info
            // service, is caught below and becomes an Error status instead of reaching the caller.
            try
            {
                // Determine if there is a license key
                HasLicenseKey = !string.IsNullOrEmpty(LicenseKey);
                
                // Extract detected product information
                DateTime buildTime = productInfoService.BuildDate;
                string productCode = productInfoService.ProductCode;
                string version = productInfoService.TwoPartVersion;
                // The hash is read before the key check, so even an empty license calls
                // GetMachineHash, which in MachineHashService creates the id file on first use.
                string machineHash = machineHashService.GetMachineHash();
                
                // license key not even setup yet
                if(!HasLicenseKey)
                {
                    throw new ApplicationException("There is no valid license for this product.  Please activate a license key to continue.");
                }

                // license key for different product
                if (options.CheckProductMatches && ProductCode != productCode)
                {
                    // This applies to enterprise files too; only this check and the stale check
                    // below do. The comparison is exact and case-sensitive.
                    throw new ApplicationException("License not valid for this product Installed: " + productCode + " License: " + ProductCode + ". Please activate a license key for this product.");
                }

                // Machine hash doesnt match
                if (options.CheckMachineHashMatches && !IsEnterpriseFile && machineHash != MachineHash)
                {
                    // Enterprise files skip this, so they are not bound to one machine.
                    throw new ApplicationException("License not valid for this machine. Please reactivate to continue.");
                }

                // Version doesnt match supported version
                if (options.CheckVersionChanged && !IsEnterpriseFile && version != Version)
                {
                    // Both sides are major.minor text, so a licensed 2.2 fails on an installed
                    // 2.3, while builds differing only in build or revision numbers pass.
                    throw new ApplicationException("License not valid for this version " + version + " Licensed version: " + Version + ". Please reactivate to continue.");
                }

                // Expired
                if (options.CheckLicenseStale && DataValidUntil < DateTime.Now)
                {
                    // DataValidUntil comes from the response's Expires; a value one day in the
                    // past fails here even when Expiration is years away.
                    throw new ApplicationException("License expired. Please reactivate to continue.");
                }

                // Expired new version
                if (options.CheckLicenseExpiration && !IsEnterpriseFile && Expiration < buildTime)
                {
                    // This applies to every license type. Example: support ending in month 6
                    // rejects a build from month 7, while a build from month 5 keeps passing after
                    // month 6 unless the license is a subscription or trial.
                    throw new ApplicationException("License not valid for this version " + version + " built on " + buildTime.ToShortDateString() + ". Support expired on " + Expiration.ToShortDateString() + ", please install a version built before this date.");
                }

                // Subscription expired
                if (options.CheckLicenseExpiration && !IsEnterpriseFile && LicenseTypeName == LicenseTypeEnum.Subscription && Expiration < DateTime.Now)
                {
                    // Only subscriptions and trials fail once the current time passes Expiration;
                    // perpetual licenses do not.
                    throw new ApplicationException("Subscription expired on " + Expiration.ToShortDateString() + ". Please renew your subscription and reactivate to continue.");
                }

                // Trial expired
                if (options.CheckLicenseExpiration && !IsEnterpriseFile && LicenseTypeName == LicenseTypeEnum.Trial && Expiration < DateTime.Now)
                {
                    throw new ApplicationException("Trial expired on " + Expiration.ToShortDateString() + ". Please renew your trial and reactivate to continue.");
                }

                // Success
                DataValidExpiresDays = (DataValidUntil - DateTime.Now).Days;
                ExpirationsDays = (Expiration - DateTime.Now).Days;
                LicenseStatus = LicenseStatusEnum.Success;
                LicenseStatusDetails = string.Empty;
            }
            catch (Exception ex)
            {
                // Status and message are replaced; the day counts are left as they were.
                LicenseStatus = LicenseStatusEnum.Error;
                LicenseStatusDetails = ex.Message;
            }

            // Allow if no errors
            AllowAccess = LicenseStatus == LicenseStatusEnum.Success;
        }

        // Check purchased access 
        public bool HasEntitlement(string name)
        {
            // Only the stored identifier is lowercased, so name must already be lowercase to
            // match.
            return Entitlements?.Any(x => x.Identifier.ToLower() == name) == true;
        }

        // Check product metadata
        public string GetOption(string optionName, string defaultValue = "")
        {
            // The first option with that exact, case-sensitive name wins among duplicates; null
            // Options, a missing name or a null Value all give defaultValue.
            var option = Options?.FirstOrDefault(x => x.Name == optionName)?.Value;
            return option ?? defaultValue;
        }

        // Check product metadata
        public int GetOptionInt(string optionName, int defaultValue = 0)
        {
            var option = Options?.FirstOrDefault(x => x.Name == optionName)?.Value;
            int result;
            // A missing option parses as empty text and fails, as do decimals or values outside
            // the int range: 42 gives 42, while 4.5 or 3000000000 gives defaultValue.
            if (!int.TryParse(option ?? "", out result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Comparison here is case-sensitive. A null Entitlements list throws.
        /// </summary>
        public bool CheckAccessToModule(string module)
        {
            // Unlike HasEntitlement, identifiers are not lowercased here, and TrialExpiration is
            // not consulted, so a trial entitlement still matches after its date.
            return Entitlements.Any(x => x.Identifier == module);
        }

        /// <summary>
        /// Returns normally only when access is allowed and either no module is given or the module
        /// is in the entitlements; otherwise it throws ApplicationException.
        /// </summary>
        public void CheckLicenseFail(string module = null)
        {
            // A module check only happens once the overall license is valid.
            if(!AllowAccess)
            {
                throw new ApplicationException("A valid license is required to use this application");
            }

            // With a null module only the overall check applies, so Entitlements is never read and
            // a null list cannot throw.
            if(module != null && !CheckAccessToModule(module))
            {
                throw new ApplicationException("A valid license is required to use this feature");
            }
        }

        public void Dump(TextWriter writer = null)
        {
            if (writer == null)
            {
                writer = Console.Out;
            }

            // Only Error returns early; a status of None, from a license never loaded, falls
            // through and prints the full report with empty or default values.
            if (LicenseStatus == LicenseStatusEnum.Error)
            {
                if (HasLicenseKey)
                {
                    writer.WriteLine("License Invalid: " + LicenseStatusDetails);
                }
                else
                {
                    writer.WriteLine("No License: " + LicenseStatusDetails);
                }
                return;
            }

            // Show upgrade message if needed
            if (ExpirationsDays < 45)
            {
                writer.WriteLine($"Warning: This license is expiring soon and will need to be renewed. {ExpirationsDays} days remaining");
            }

            writer.WriteLine("User Information: ");
            writer.WriteLine(ContactName);
            writer.WriteLine(ContactEmail);
            writer.WriteLine(ContactCompany);
            writer.WriteLine(ContactPhone);
            writer.WriteLine("");

            writer.WriteLine("License Details");
            writer.WriteLine("License key: " + LicenseKey);
            writer.WriteLine("License code: " + LicenseCode);
            writer.WriteLine("License type: " + LicenseTypeName.ToString());
            writer.WriteLine("License expires: " + Expiration.ToShortDateString());
            // This is the date the stale check compares with the current time, distinct from
            // Expiration above.
            writer.WriteLine("License must be renewed by: " + DataValidUntil.ToShortDateString());
            writer.WriteLine("");
            // This is the hash stored with the license, not one freshly computed for this machine.
            writer.WriteLine("This license is tied to machine fingerprint: " + MachineHash);
            writer.WriteLine("This license is for product: " + ProductName + " (" + ProductCode + ") Major.Minor version " + Version);

            
            writer.WriteLine("");
            writer.WriteLine("Entitlements granted by this license:");
            if(Entitlements != null)
            {
                foreach (var entitle in Entitlements)
                {
                    writer.WriteLine(entitle.Name + " (" + entitle.Identifier + ")");
                }
            }

            writer.WriteLine("");
            writer.WriteLine("Additional information stored in this license:");
            if(Options != null)
            {
                foreach (var opt in Options)
                {
                    writer.WriteLine(opt.Name + "=" + opt.Value);
                }
            }

        }
    }
}
