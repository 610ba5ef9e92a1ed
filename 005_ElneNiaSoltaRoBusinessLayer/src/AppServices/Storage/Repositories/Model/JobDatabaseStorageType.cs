namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;

/// <summary>
/// None means the database is not stored anywhere.
/// </summary>
public enum JobDatabaseStorageType
{
    None,
    History,
    Temporary
}
