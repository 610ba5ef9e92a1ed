/*
 * Stands in for the activation server by returning a scripted ActivateResponseDto instead of
 * making a network call. One of the Test...MockResponse methods must run first to choose the
 * scenario. Activate and ProcessActivateResponse then wrap the stored response in a new
 * LicenseDto, and both throw ApplicationException if no scenario was set. Deactivate and
 * ProcessDeactivateResponse do nothing, and the two request builders return an empty string.
 */
using System.Threading.Tasks;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Mocks
{
    /// <summary>
    /// Used to test different licensed scenarios.
    /// </summary>
    public class MockActivationService : IActivationService
    {
        /// <summary>
        /// Shared scenario state read by Activate and ProcessActivateResponse. Each Test method
        /// replaces it whole, so only the most recent call is in effect.
        /// </summary>
        public ActivateResponseDto MockActivateResponse { get; set; }


        /* Mock Activation Responses */

        public void TestSuccessMockResponse()
        {
            // This is the only success scenario. The LicenseKey "AUTOSET" marks it for Activate to
            // fill in fields from the request. SupportEnd and Expires are measured from the moment
            // this method runs: 120 days and one year ahead.
            MockActivateResponse = new ActivateResponseDto
            {
                Success = true,
                ErrorMessage = null,
                ErrorType = null,
                LicenseKey = "AUTOSET",
                LicenseCode = "LICENSE_CODE",
                LicenseTypeName = "Perpetual",
                ProductName = "PRODUCT_NAME",
                SupportEnd = System.DateTime.Now.AddDays(120),
                Options = new System.Collections.Generic.List<LicenseMetasDto>(),
                Entitlements = new System.Collections.Generic.List<AccessEntitlementsDto> { new AccessEntitlementsDto { Identifier = "baseAccess", Name = "Base Access"} },
                Expires = System.DateTime.Now.AddYears(1),
            };
        }
        public void TestInvalidKeyMockResponse()
        {
            // Failure scenarios set only Success, ErrorMessage and ErrorType. Because their
            // LicenseKey is not "AUTOSET", Activate copies nothing from the request into them.
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "Invalid License Key",
                ErrorType = "NoLicenseException",
            };
        }
        public void TestDisabledLicenseMockResponse()
        {
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "License Key Disabled",
                ErrorType = "DisabledLicenseException",
            };
        }

        public void TestInvalidLicenseMockResponse()
        {
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "License Invalid",
                ErrorType = "InvalidLicenseException",
            };
        }

        public void TestCancelledLicenseMockResponse()
        {
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "Subscription license is cancelled or expired.",
                ErrorType = "CancelledLicenseException",
            };
        }

        public void TestInvalidBuildDateMockResponse(ActivateRequestDto request)
        {
            // Support end is placed 60 days before the request's build date, so the message always
            // reports a build made after support ended. For example, a build date 90 days from now
            // gives a support end 30 days from now.
            var supportEnd = request.InstalledProductBuildDate.AddDays(-60);
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "Not permitted to activate product built on " + request.InstalledProductBuildDate.ToShortDateString() + " because support expired on " + supportEnd.ToShortDateString() + ".",
                ErrorType = "InvalidBuildDateLicenseException",
            };
        }

        public void TestKeyForWrongProductMockResponse()
        {
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "License Key not valid for this product",
                ErrorType = "KeyForWrongProductException",
            };
        }

        public void TestNoSeatsRemainingMockResponse()
        {
            MockActivateResponse = new ActivateResponseDto
            {
                Success = false,
                ErrorMessage = "No remaining seats for this license",
                ErrorType = "NoSeatsRemainingException",
            };
        }


        /* Methods */

        public async Task<LicenseDto> Activate(ActivateRequestDto request)
        {
            if (MockActivateResponse == null) throw new System.ApplicationException("Mock response not set");
            // The copy happens once per scenario. After it, LicenseKey no longer equals "AUTOSET",
            // so later Activate calls keep the first request's key, product, contact and machine
            // hash until TestSuccessMockResponse is called again.
            if (MockActivateResponse.LicenseKey == "AUTOSET")
            {
                // This allows you to test "failed activation" scenarios (by setting LicenseKey to !AUTOSET) or "re-render" scenarios like activation form UI 
                MockActivateResponse.LicenseKey = request.LicenseKey;
                // Taking product code, version and machine hash from the request makes the
                // resulting license agree with what the client sent.
                MockActivateResponse.ProductCode = request.InstalledProductCode;
                MockActivateResponse.ContactName = request.ContactName;
                MockActivateResponse.ContactEmail = request.ContactEmail;
                MockActivateResponse.ContactCompany = request.ContactCompany;
                MockActivateResponse.ContactPhone = request.ContactPhone;
                MockActivateResponse.Version = request.Version;
                MockActivateResponse.MachineHash = request.MachineHash;
            }
            // let the code do the verification logic on real server side response string
            var license = new LicenseDto(MockActivateResponse);
            return license;
        }
        public async Task Deactivate(DeactivateRequestDto request)
        {
        }
        public string GetActivateRequest(ActivateRequestDto request)
        {
            // Offline request text is empty; nothing is built or encrypted.
            return "";
        }
        public string GetDeactivateRequest(DeactivateRequestDto request)
        {
            return "";
        }

        public LicenseDto ProcessActivateResponse(string responseEnc)
        {
            // Unlike Activate, this ignores responseEnc and does no AUTOSET copy. A success
            // scenario processed here therefore keeps the LicenseKey "AUTOSET" and whatever other
            // fields the scenario set.
            if (MockActivateResponse == null) throw new System.ApplicationException("Mock response not set");
            var license = new LicenseDto(MockActivateResponse);
            return license;
        }
        public void ProcessDeactivateResponse(string responseEnc)
        {
        }

    }
}
