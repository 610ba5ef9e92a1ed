/*
 * Coordinates the license lifecycle by holding the current license in memory. It activates or
 * deactivates either online through IActivationService or by exchanging encoded request and
 * response strings, and persists results through ILicenseStorageService. Writes never set License
 * directly. Instead the storage service raises OnLicenseFileUpdated, which runs ReloadLicense,
 * which then raises OnLicenseUpdated. Initialize must be called before License is read, because
 * the constructor only wires up the reload handler, and an enterprise license file takes
 * precedence over the stored license on every reload.
 */
using ElneNia.Utils.AlmeFen.Exceptions;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeFen.Client.Service
{
    public class LicensingService : ILicensingService
    {
        internal ILicenseStorageService StorageService { get; set; }
        internal IActivationService ClientSideActivationService { get; set; }
        internal IMachineHashService MachineHashService { get; set; }
        internal IProductInfoService ProductInfoService { get; set; }
        internal ILicenseCheckOptions LicenseCheckOptions { get; set; }
        /// <summary>
        /// Null until Initialize or a storage write triggers the first reload.
        /// </summary>
        public ILicenseDto License { get; private set; }
        /// <summary>
        /// Set only by the background renewal in Initialize, so a failed renewal is seen only by
        /// reading this property. It is never cleared after a later success.
        /// </summary>
        public Exception RenewLicenseException { get; private set; }
        public event Action OnLicenseUpdated;

        public LicensingService(ILicenseStorageService storageService, IActivationService clientSideActivationService, 
            IMachineHashService machineHashService, IProductInfoService productInfoService,
            ILicenseCheckOptions licenseCheckOptions)
        {
            StorageService = storageService;
            ClientSideActivationService = clientSideActivationService;
            MachineHashService = machineHashService;
            ProductInfoService = productInfoService;
            LicenseCheckOptions = licenseCheckOptions;
            // Because of this subscription, every store or clear, including those made by the
            // activation paths, re-runs ReloadLicense synchronously inside that storage call.
            StorageService.OnLicenseFileUpdated += ReloadLicense;
        }

        public void Initialize()
        {
            ReloadLicense();

            // Check and renew license
            if(LicenseCheckOptions.AutoRenew && !License.IsEnterpriseFile && License.HasLicenseKey)
            {
                // Renewal runs on a thread-pool task that is not awaited. Initialize returns at
                // once, and the renewed license arrives later through OnLicenseUpdated.
                Task.Factory.StartNew(() => {
                    try
                    {
                        // Blocks the worker thread on the async call so that exceptions reach the
                        // catch below. Contact fields are reused from the loaded license so
                        // renewal needs no user input, and the options are empty.
                        AutomaticActivate(License.LicenseKey, License.ContactName, License.ContactEmail, License.ContactCompany, License.ContactPhone, new Dictionary<string, string>()).GetAwaiter().GetResult();
                    }
                    catch(Exception ex)
                    {
                        // The exception is kept instead of rethrown, because nothing observes the
                        // task. An activation rejection will already have cleared the stored
                        // license.
                        RenewLicenseException = ex;
                    }
                });
            }
        }

        /// <summary>
        /// Called from Initialize and from OnLicenseFileUpdated. It sets License and then raises
        /// OnLicenseUpdated.
        /// </summary>
        private void ReloadLicense()
        {
            // Check legacy license
            var entLic = StorageService.GetEnterpriseLicenseFile();

            // See if its an enterprise license file
            if (entLic != null)
            {
                // Enterprise file text is decoded the same way as a manual activation response,
                // and the result is not written to storage.
                var resp = ClientSideActivationService.ProcessActivateResponse(entLic);

                License = resp;
            }
            else
            {
                // Normal scenario, load with license store service
                License = StorageService.LoadLicenseFromFile();
            }

            // Reload everytime the license is renewed
            License.Load(MachineHashService, ProductInfoService, LicenseCheckOptions);

            OnLicenseUpdated?.Invoke();
        }

        /// <summary>
        /// Builds an activation request from the arguments plus the current machine and product
        /// data, awaits activation, and stores the result, which triggers ReloadLicense.
        /// </summary>
        public async Task AutomaticActivate(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null)
        {
            // StartActivation          
            try
            {
                var activateRequest = new ActivateRequestDto()
                {
                    // Static
                    LicenseKey = licenseKey,
                    MachineHash = MachineHashService.GetMachineHash(),
                    MachineName = MachineHashService.GetMachineName(),

                    // Contact details
                    ContactName = name,
                    ContactEmail = email,
                    ContactCompany = company,
                    ContactPhone = phone,

                    // Product Information
                    FullVersion = ProductInfoService.FourPartVersion,
                    Version = ProductInfoService.TwoPartVersion,
                    InstalledProductBuildDate = ProductInfoService.BuildDate,
                    InstalledProductCode = ProductInfoService.ProductCode,
                    Options = options?.Select(x => new LicenseMetasDto() { Name = x.Key, Value = x.Value }).ToList()
                };
                var license = await ClientSideActivationService.Activate(activateRequest);

                // Storing raises OnLicenseFileUpdated, so License is refreshed before this method
                // returns.
                StorageService.StoreLicenseToFile(license);
            }
            catch (AlmefenActivationException)
            {
                // Only an activation rejection clears the stored license. Other exceptions, such
                // as network failures, leave it intact and propagate to the caller.
                StorageService.ClearLicense();
                throw;
            }
        }

        /// <summary>
        /// Offline counterpart of AutomaticActivate. It builds the same request but returns it
        /// encoded for transfer by other means, and stores nothing.
        /// </summary>
        public string ManualActivateRequest(string licenseKey, string name, string email, string company, string phone, Dictionary<string, string> options = null)
        {
            var activateRequest = new ActivateRequestDto()
            {
                // Static
                LicenseKey = licenseKey,
                MachineHash = MachineHashService.GetMachineHash(),
                MachineName = MachineHashService.GetMachineName(),

                // Contact details
                ContactName = name,
                ContactEmail = email,
                ContactCompany = company,
                ContactPhone = phone,

                // Product Information
                Version = ProductInfoService.TwoPartVersion,
                FullVersion = ProductInfoService.FourPartVersion,
                InstalledProductBuildDate = ProductInfoService.BuildDate,
                InstalledProductCode = ProductInfoService.ProductCode,
                Options = options != null ? options.Select(x => new LicenseMetasDto() { Name = x.Key, Value = x.Value }).ToList() : null
            };

            return ClientSideActivationService.GetActivateRequest(activateRequest);
        }

        /// <summary>
        /// Completes an offline activation by decoding the returned text and storing the license,
        /// with the same clear-on-rejection rule as AutomaticActivate.
        /// </summary>
        public void ManualActivateResponse(string responseEnc)
        {
            try
            {
                var license = ClientSideActivationService.ProcessActivateResponse(responseEnc);
                StorageService.StoreLicenseToFile(license);
            }
            catch (AlmefenActivationException)
            {
                StorageService.ClearLicense();
                throw;
            }
        }

        // Deactivate
        public async Task AutomaticDeactivate()
        {
            // Both a null license and a license without a key are refused before any request is
            // sent.
            if(License == null || !License.HasLicenseKey)
            {
                throw new ApplicationException("No active license to deactivate");
            }

            try
            {
                // MachineHash is recomputed from MachineHashService rather than read from the
                // license.
                await ClientSideActivationService.Deactivate(new DeactivateRequestDto()
                {
                    LicenseKey = License.LicenseKey,
                    MachineHash = MachineHashService.GetMachineHash()
                });
            }
            finally
            {
                // The local license is cleared whether or not the server call succeeds, so a
                // failed deactivation still leaves this machine without a license.
                StorageService.ClearLicense();
            }
        }

        /// <summary>
        /// Returns an encoded deactivation request without changing local state. The license stays
        /// in place until ManualDeactivateResponse runs.
        /// </summary>
        public string ManualDeactivateRequest()
        {
            if (License == null || !License.HasLicenseKey)
            {
                throw new ApplicationException("No active license to deactivate");
            }
            
            var deactivateRequest = new DeactivateRequestDto()
            {
                LicenseKey = License.LicenseKey,
                MachineHash = MachineHashService.GetMachineHash()
            };
            return ClientSideActivationService.GetDeactivateRequest(deactivateRequest);
        }

        public void ManualDeactivateResponse(string responseEnc)
        {
            try
            {
                ClientSideActivationService.ProcessDeactivateResponse(responseEnc);
            }
            finally
            {
                // Clears the local license even when the response cannot be processed, matching
                // AutomaticDeactivate.
                StorageService.ClearLicense();
            }
        }
    }
}
