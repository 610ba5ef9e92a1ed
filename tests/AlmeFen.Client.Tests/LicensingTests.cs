/*
 * Tests the licence service in two ways. First the mock services switch between a valid perpetual
 * licence, a wrong product, a wrong machine, an expired subscription, an expired validity and no
 * licence, and each test reads AllowAccess and the status text. Then a real LicensingService is
 * built from file storage, encryption given the machine hash, and an activation service aimed at a
 * local HTTP listener that answers 403. It checks that a refused activation stores no licence file
 * and that an undecryptable licence file is deleted on Initialize.
 */
using System.Net;
using System.Net.Sockets;
using AlmeFen.Client.Mocks;
using AlmeFen.Client.Model;
using AlmeFen.Client.Service;

namespace AlmeFen.Client.Tests;

public class LicensingTests
{
    [Fact]
    public void LoadAndCheckRefuseAMissingForeignOrExpiredLicence()
    {
        var mocks = new MockLicenseServices();
        mocks.Initialize();
        mocks.LicensingService.Initialize();
        // No Test call has set a licence yet, so this covers the state right after Initialize with
        // nothing stored.
        Assert.False(mocks.LicensingService.License.AllowAccess);
        Assert.Contains("no valid license", mocks.LicensingService.License.LicenseStatusDetails);

        // The licence as issued for this product and machine is let through; each change below is refused.
        mocks.TestValidPerpetualLicense();
        Assert.True(mocks.LicensingService.License.AllowAccess);

        mocks.TestWrongProduct();
        Assert.False(mocks.LicensingService.License.AllowAccess);
        Assert.Contains("not valid for this product", mocks.LicensingService.License.LicenseStatusDetails);

        mocks.TestWrongMachine();
        Assert.Contains("not valid for this machine", mocks.LicensingService.License.LicenseStatusDetails);

        mocks.TestLicenseSubscriptionExpired();
        Assert.False(mocks.LicensingService.License.AllowAccess);
        Assert.StartsWith("Subscription expired", mocks.LicensingService.License.LicenseStatusDetails);

        mocks.TestLicenseValidityExpired();
        Assert.StartsWith("License expired", mocks.LicensingService.License.LicenseStatusDetails);
        // On the expired licence CheckLicenseFail throws instead of returning.
        Assert.Throws<ApplicationException>(() => mocks.LicensingService.License.CheckLicenseFail());

        mocks.TestNoLicense();
        Assert.False(mocks.LicensingService.License.AllowAccess);
    }

    [Fact]
    public async Task ActivationAgainstTheLicenceServerIsRefusedAndNothingIsStored()
    {
        // Stand-in for the licence server on loopback: it refuses every request.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can then bind
        // that same port.
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/licensing/api/Activation/";
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Answers every request with 403 and closes it; the loop task is never awaited.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = 403;
                context.Response.Close();
            }
        });

        // A new temp folder on each run, so neither the licence file nor the machine record exists
        // at the start.
        var folder = Directory.CreateTempSubdirectory("licence-").FullName;
        var machineHash = new MachineHashService(Path.Combine(folder, "record.dat"));
        var storage = new LicenseStorageService(Path.Combine(folder, "license.dat"), new EncryptionService(machineHash));
        // Both activation URLs point at the refusing listener.
        var licensing = new LicensingService(storage, new ActivationService(null, url, url), machineHash,
            new ProductInfoService("RWC", "SoltaRo", "1.0", DateTime.Now), new LicenseCheckOptions());
        licensing.Initialize();

        await Assert.ThrowsAnyAsync<Exception>(() => licensing.AutomaticActivate("KEY", "Name", "a@b.example", "Company", "1"));
        Assert.False(licensing.License.AllowAccess);
        Assert.False(File.Exists(Path.Combine(folder, "license.dat")));

        // A licence file that does not decrypt on this machine is dropped and refused.
        File.WriteAllText(Path.Combine(folder, "license.dat"), "-----BEGIN PGP MESSAGE-----\nforeign\n-----END PGP MESSAGE-----");
        licensing.Initialize();
        Assert.False(licensing.License.AllowAccess);
        Assert.False(File.Exists(Path.Combine(folder, "license.dat")));
    }
}
