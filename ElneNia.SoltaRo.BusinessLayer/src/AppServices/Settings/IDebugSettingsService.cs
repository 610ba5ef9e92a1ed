/*
 * Exposes one read-write flag that switches QA mode on or off.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;

public interface IDebugSettingsService
{
    bool IsQAMode { get; set; }
}
