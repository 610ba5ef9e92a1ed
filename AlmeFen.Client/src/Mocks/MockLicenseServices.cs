/*
 * Test harness that wires mock storage, activation and machine-hash services into a real
 * LicensingService, so license states can be staged without a server. Configuration properties and
 * mocks can be replaced or tuned first. Initialize must then run before any Test method that
 * touches LicensingService, because that property stays null until then. Most scenarios activate
 * with the success response, then edit the LicenseDto held by the mock storage and store it back,
 * which raises OnLicenseFileUpdated.
 */
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;
using AlmeFen.Client.Service;
using System;

namespace AlmeFen.Client.Mocks
{
    public class MockLicenseServices
    {

        // LICENSING 
        public LicensingService LicensingService { get; set; }


        // CONFIGURATION

        public ProductInfoService ProductInfoService { get; set; } = new ProductInfoService(
            "productCode", "productName", "1.0", System.DateTime.Now.AddDays(-20)
        );
        /// <summary>
        /// Set check flags on this instance before Initialize, which hands this object to
        /// LicensingService.
        /// </summary>
        public LicenseCheckOptions LicenseCheckOptions { get; set; } = new LicenseCheckOptions();



        // SERVICES

        public MockEncryptionService EncryptionService { get; set; } = new MockEncryptionService();
        /// <summary>
        /// Tests read and edit LicenseData on this instance directly, so it must be the same object
        /// given to LicensingService at Initialize. Replacing it afterwards leaves the tests
        /// editing a storage the service does not use.
        /// </summary>
        public MockLicenseStorageService LicenseStorageService { get; set; } = new MockLicenseStorageService();
        /// <summary>
        /// Scenario methods called on this instance decide what AutomaticActivate receives.
        /// </summary>
        public MockActivationService ActivationService { get; set; } = new MockActivationService();
        /// <summary>
        /// Its default hash and name can be changed here before Initialize.
        /// </summary>
        public MockMachineHashService MachineHashService { get; set; } = new MockMachineHashService();


        /// <summary>
        /// Each call builds a fresh LicensingService from the current property values.
        /// </summary>
        public void Initialize()
        {
            // NOTE: instantiate and configure the LicensingService after optionally modifying the 
            //       above configuration, and after mocks are configured to respond appropriately.
            LicensingService = new LicensingService(LicenseStorageService, ActivationService, MachineHashService, ProductInfoService, LicenseCheckOptions);
        }


        // Tests
        public void TestNoLicense()
        {
            // This only clears storage and does not re-run LicensingService.Initialize. The
            // service therefore reflects the missing license only if it reacts to the update event
            // or is initialized afterwards.
            LicenseStorageService.ClearLicense();
        }
        public void TestValidPerpetualLicense()
        {
            ActivationService.TestSuccessMockResponse();
            // Wait() blocks until activation finishes, so storage already holds the result when
            // the method returns. A failed activation surfaces here as an AggregateException.
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();
        }
        public void TestValidEnterpriseLicense()
        {
            // The enterprise file contents are staged in storage before the Initialize call below,
            // so GetEnterpriseLicenseFile returns them during that reload.
            LicenseStorageService.MockEnterpriseLicenseFileData = "LS0tLS1CRUdJTiBQR1AgU0lHTkVEIE1FU1NBR0UtLS0tLQ0KSGFzaDogU0hBMQ0KDQp7IklzRW50ZXJwcmlzZUZpbGUiOoWxoQBbEkC3M8Xbp7YwUdRzrNJyEqBnyk1fOIJcs5YmLQF3tgOftDyyZFJqe2KKgPQhAjadkNrdFSJCiASmwlNqV1Z0VyntZETICK9MNfYbCjwtUr9fAMhpXP3XRMLjXezaV0Hrp0PPt6PoKesbNDYUSD4YDdGiOeczNv6bUTxoXI3TUQVqSogkX0Vbv7FQiDDuTsYmKKD2HpX7XsJnuvuyxNxrkhRaOsPdn3G7K5RJKW7qIlqpA3IbK21JFXMxIiEea1T4L4MDo9KzJjdvC0oaCHVHuQYrl7E3CV9tCdzlMdWjVZ7mIE3nPJKgIRlcETyyNKTwEj5mdQqckqHkPjcvEPDLrzDvyXkhvAZdqDHhVlhgHEFHa643GOM1OhMtJUA0TeE8QVRXTEUoIlQjvaTyL0XNzZZdeYH8FkQcPpQemuKsS9OTw97mNW68VmptKQTyQvlVIkpeO06cnIIsvMSmk00rSopiFgxeIePjf5xrbuD6MikkoJQuWgR9gNdeGMBzMwKaWLQdTNRdKBF1WRI0AmA5DgGfVxa8EdZtIxruNCP4YWIqXXAIDOVakS9tRRSqkLL4YxXNGUVDYZIFZ5WzLRdNHB3XYFZ3MAppEB2dWBNJI9iTWNFIHWAESOfWVGKISpHuML7xVA7ZJnGab0nbaascHvIZLoPSVmS5VC64KPpAXifIUSEMSUPOICfCAnTAPlJIiGcLMRb5qGFlHeXkM47UQ4oWkGqwpFVNbI91YyTVS9OQLueVUhmyeEZfnlDvjILUOkNNH7xBJZgaF3BALLN7bRdyNM4wAPmYRpKjR0B8TaMnrgQytAdzYpsCLKApYC6BaDsuU2YnUJA7ShWFAoP3c8dXUniKNGLGk7eDIOz2IdZuQUE0SePcNRjxjOu7XcluNX12KcNlEIzFQahiXUSrYX8tTERZJ9mAqZc9dGBVyKALU4DXUez2J3ZjB8mXmAYERVErYw1EWOGaeDytBXsxI5KJVfI7SU4OTIGIHZMtb4GWfo51fFsxmirORsg8islTdJ7EMbbOHqQhO5jyDzm1XlHYW7CJLCqAJKUyP0QrWCfDwXLrANYkJzW2q5fDB9TVMiNfFwPbtMe5YUUERUoLS4aoNTT2TBBQIvnMyP7wLPCdU2DHX3K2THHUt38AXDSQTDNcHTFVrJYslqYrC3oDM65JSSinXkweNkM7IXzFY6wtyExWOWOMWVuZLcMDryujEBB2PJphxxFpBoVejQezW4YoT3C0xHPgFUXVKLuTnJgXlP2LFoOQYuYFT3OeQwTkw7zcGm9roabPp9AITrvSZMlOU3h6bXDdE95ucxJzMWMNhFN4MthqGEz0PYGhL7LrIBMrGOp2qWDUpYP6ysyeI1goz10BNLOUtzuGu6zPIeozRIlVSEiBQHaOZ5Olm1dYxPbkXKRlLdFZhKFDGVOUcJgDhxplmOdWC1ciCgNDK2UfEIRMHMK7HrYpvUDTGTUZHsYlo3hRXqX8NNFhSIjCB3Mly817U5PkMUFNmHGuZKNhSBJvTbCmVWD7mxFpM2PfXHYVziMmRpd2HTRkLWWdBYqIWwK9OaKAWFMObVH4JrtTRMmNWSQePWenVyctRJFkPXGmIth2PbhtAiIROBHMiGP4R5gBkSmXAT98DjFwSnQSHRgKRgO1DjE7ZWSpWh8EGkjfAQr9URA0PJTLtLzPxhKYwoEEFUT4SQVGPZKvV2c3hZN4JO8ATFz2IJzUHh5fRL0bMA3WGKFPWNQJACjPOKSTWxHbPK3vRM9E";
            // Requires MockLicenseServices.Initialize to have run, otherwise LicensingService is
            // null.
            LicensingService.Initialize();
        }
        public void TestValidSubscriptionLicense()
        {
            ActivationService.TestSuccessMockResponse();
            // LicenseData is whatever activation stored. If nothing was stored it is null, and the
            // edits below throw NullReferenceException.
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.LicenseTypeName = LicenseTypeEnum.Subscription;
            // The subscription is set to end 28 days from now.
            LicenseStorageService.LicenseData.Expiration = DateTime.Now.AddDays(28);
            // TimeSpan.Days truncates the gap. A moment after Expiration is set, the gap is just
            // under 28 days, so ExpirationsDays becomes 27.
            LicenseStorageService.LicenseData.ExpirationsDays = (LicenseStorageService.LicenseData.Expiration - DateTime.Now).Days;
            // The edits above already changed the stored object in place; storing it again raises
            // OnLicenseFileUpdated so listeners notice.
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestValidTrialLicense()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.LicenseTypeName = LicenseTypeEnum.Trial;
            // The trial ends 11 days from now. By the same truncation, ExpirationsDays below comes
            // out as 10.
            LicenseStorageService.LicenseData.Expiration = DateTime.Now.AddDays(11);
            LicenseStorageService.LicenseData.ExpirationsDays = (LicenseStorageService.LicenseData.Expiration - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }

        public void TestWrongProduct()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.ProductCode = "SOMEOTHERPRODUCT";
            // Code and name change together, so the license consistently names a different
            // product.
            LicenseStorageService.LicenseData.ProductName = "SOME OTHER PRODUCT";
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestWrongMachine()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.MachineHash = "SOMEOTHERMACHINE";
            // The stored hash no longer equals the one the activation request carried.
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestWrongVersion()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.Version = "2.0";
            // Only the version changes; every other field stays as activated.
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestLicenseValidityExpired()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.DataValidUntil = System.DateTime.Now.AddDays(-12);
            // The gap is slightly more than 12 days in the past, and Days truncates toward zero,
            // giving -12.
            LicenseStorageService.LicenseData.DataValidExpiresDays = (LicenseStorageService.LicenseData.DataValidUntil - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }

        public void TestLicenseProductTooNew()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.Expiration = ProductInfoService.BuildDate.AddDays(-50);
            // The result is negative by the number of whole days since that expiration.
            LicenseStorageService.LicenseData.ExpirationsDays = (LicenseStorageService.LicenseData.Expiration - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }

        public void TestLicenseSubscriptionExpired()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.LicenseTypeName = LicenseTypeEnum.Subscription;
            // A subscription that ended 5 days ago. The gap truncates toward zero, so
            // ExpirationsDays is -5.
            LicenseStorageService.LicenseData.Expiration = DateTime.Now.AddDays(-5);
            LicenseStorageService.LicenseData.ExpirationsDays = (LicenseStorageService.LicenseData.Expiration - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestLicenseTrialExpired()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.LicenseTypeName = LicenseTypeEnum.Trial;
            // Same as the subscription case but as a trial: ended 5 days ago, ExpirationsDays -5.
            LicenseStorageService.LicenseData.Expiration = DateTime.Now.AddDays(-5);
            LicenseStorageService.LicenseData.ExpirationsDays = (LicenseStorageService.LicenseData.Expiration - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
        public void TestLicenseExpiresSoon()
        {
            ActivationService.TestSuccessMockResponse();
            LicensingService.AutomaticActivate("KEY", "NAME", "EMAIL", "COMPANY", "PHONE").Wait();

            // modify the mock license stored in storage here
            LicenseStorageService.LicenseData.DataValidUntil = System.DateTime.Now.AddDays(12);
            // Data stays valid for 12 more days, but truncation makes DataValidExpiresDays 11.
            LicenseStorageService.LicenseData.DataValidExpiresDays = (LicenseStorageService.LicenseData.DataValidUntil - DateTime.Now).Days;
            LicenseStorageService.StoreLicenseToFile(LicenseStorageService.LicenseData);
        }
    }
}
