namespace ElneNia.SoltaRo.BusinessLayer.Database;

/// <summary>
/// The job tree: DatabaseServiceRw for the job kind.
/// </summary>
public interface IJobDatabaseServiceRw : IDatabaseServiceRW
{
}
