/*
 * Stands in for a backup service where backups are not available. A requested backup does nothing
 * and returns null, and every query throws NotSupportedException.
 */
using System;
using IRepositoryBackupService = ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.IRepositoryBackupService;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

using System.Collections.Generic;

public class NullRepositoryBackupService : IRepositoryBackupService
{
    public string GetLatestBackup()
    {
        throw new NotSupportedException();
    }

    public List<string> GetAvailableBackups()
    {
        throw new NotSupportedException();
    }

    public string BackupRepository(int daysToKeep = 0)
    {
        return null;
    }

    public byte[] GetBackupFileAsZip(string backupFile)
    {
        throw new NotSupportedException();
    }
}
