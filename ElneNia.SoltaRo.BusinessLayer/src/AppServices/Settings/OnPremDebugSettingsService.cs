/*
 * Turns QA mode on when a flag file exists, checked once at construction.
 */
using System.IO;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Settings
{
    public class OnPremDebugSettingsService: IDebugSettingsService
    {
        public bool IsQAMode { get; set; } = File.Exists(@"c:\qaflag.txt");
    }
}
