using ElneNia.SoltaRo.Plugin.Common.Application.Settings;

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
