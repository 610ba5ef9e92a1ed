/*
 * Reads an app setting by section and name, as a string or an int, falling back to the caller's
 * default.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;

public interface ITimerTaskSettingsService
{
    string GetAppSetting(string sectionName, string settingName, string defaultValue);
    int GetAppSetting(string sectionName, string settingName, int defaultValue);
}
