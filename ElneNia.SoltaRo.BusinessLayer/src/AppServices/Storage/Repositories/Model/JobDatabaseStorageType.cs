namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;

/// <summary>
/// None means the database is not stored anywhere.
/// </summary>
public enum JobDatabaseStorageType
{
    None,
    History,
    Temporary,
    // names the callers use: a test run is stored as a preview, the backup copy is the history copy
    Test = Temporary,
    Backup = History
}
