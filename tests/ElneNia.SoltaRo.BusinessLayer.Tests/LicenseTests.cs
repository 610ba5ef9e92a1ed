/*
 * Checks that, with no licence present, both the licence factory's access checks and the on-prem
 * server licence provider deny access.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class LicenseTests
{
    [Fact]
    public void WithoutALicenceFile_TheLicenceFactoryGrantsNoAccess()
    {
        // The checks are given the factory's own assembly, and the test expects that no licence
        // file comes with it.
        var assembly = typeof(RWLicenseFactory).Assembly;

        Assert.False(RWLicenseFactory.HasSoltaRoAccess(assembly));
        Assert.False(RWLicenseFactory.HasPrintReportAccess(assembly));
    }

    [Fact]
    public void WithoutALicence_TheOnPremLicenceProviderRefusesAccess()
    {
        // A fresh temporary repository has no stored licence or machine hash, and both factories
        // share this one storage instance.
        var storage = new FileRepositoryStorageService(new RepoPathService(TempFolder.Create()), new NullRepositoryCacheService());
        using var provider = new OnPremServerLicenseProvider(new MachineHashServiceFactoryWithRepository(storage), new LicenseStorageServiceFactoryWithRepository(storage));

        var license = provider.GetLicense();

        Assert.False(license.AllowAccess);
        Assert.True(string.IsNullOrEmpty(license.LicenseKey));
    }
}
