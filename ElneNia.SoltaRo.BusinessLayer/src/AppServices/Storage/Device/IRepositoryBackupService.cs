/*
 * Creates and lists repository backups, returns the latest one, and packs a chosen backup file
 * into zip bytes.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

public interface IRepositoryBackupService
{
    public string GetLatestBackup();
    public List<string> GetAvailableBackups();
    public string BackupRepository(int daysToKeep = 0);
    public byte[] GetBackupFileAsZip(string backupFile);
}
