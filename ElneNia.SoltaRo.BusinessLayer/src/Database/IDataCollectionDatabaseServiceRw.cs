namespace ElneNia.SoltaRo.BusinessLayer.Database;

/// <summary>
/// The data-collection project tree: DatabaseServiceRw for the data-collection kind.
/// </summary>
public interface IDataCollectionDatabaseServiceRw : IDatabaseServiceRW
{
}
