/*
 * Reads and writes cloud connector settings, exposes an OnSettingChanged event, and offers a
 * storage upgrade step.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface ICloudAPIRepositoryService
{
    event Action OnSettingChanged;
    CloudConnectorSettings GetSettings();
    void SetSettings(CloudConnectorSettings settings);
    void UpgradeStorage();
}
