using ElneNia.SoltaRo.BusinessLayer.AppServices.License;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class LicenseTests
{
    [Fact]
    public void WithoutALicenceFile_TheLicenceFactoryGrantsNoAccess()
    {
        var assembly = typeof(RWLicenseFactory).Assembly;

        Assert.False(RWLicenseFactory.HasSoltaRoAccess(assembly));
        Assert.False(RWLicenseFactory.HasPrintReportAccess(assembly));
    }
}
