/*
 * A debug settings holder whose QA mode starts off until set.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Settings
{
    public class OfficeDebugSettingsService: IDebugSettingsService
    {
        public bool IsQAMode { get; set; }

        public OfficeDebugSettingsService()
        {
        }
    }
}
