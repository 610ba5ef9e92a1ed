using AlmeFen.Client.Mocks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.License;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Web.Common.UI.License;
using NSubstitute;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

/// <summary>
/// Fixed common settings handed to the services that read them, and fresh temporary folders.
/// </summary>
internal class FixedSettings(ICommonSettings settings) : ISettingsRepositoryService
{
    public event Action OnSettingsChanged;
    public ICommonSettings GetSettings() => settings;
    public void SetSettings(ICommonSettings value) { }
}

internal static class TempFolder
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "cw-bl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// Job runs begin behind the licence: a test that runs a job hands the runner this provider, whose
/// licence the 025 mocks activate through the licensing service.
/// </summary>
internal static class Licence
{
    public static IServerLicenseProvider Licensed()
    {
        var mocks = new MockLicenseServices();
        mocks.Initialize();
        mocks.TestValidPerpetualLicense();
        var provider = Substitute.For<IServerLicenseProvider>();
        provider.GetLicensingService().Returns(mocks.LicensingService);
        provider.GetLicense().Returns(_ => new CWServerLicense(mocks.LicensingService.License));
        return provider;
    }
}
