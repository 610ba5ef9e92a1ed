/*
 * Gets and replaces the ICommonSettings; OnSettingsChanged carries no data, so listeners call
 * GetSettings again.
 */
using System;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Settings
{
    public interface ISettingsRepositoryService
    {
        event Action OnSettingsChanged;

        ICommonSettings GetSettings();
        void SetSettings(ICommonSettings settings);
    }
}
