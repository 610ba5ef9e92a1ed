namespace ElneNia.SoltaRo.BusinessLayer.Database;

/// <summary>
/// The job database (jobs and their folders), the registration of JobDatabaseServiceRw.
/// </summary>
public interface IJobDatabaseServiceRw : IDatabaseServiceRW
{
}
