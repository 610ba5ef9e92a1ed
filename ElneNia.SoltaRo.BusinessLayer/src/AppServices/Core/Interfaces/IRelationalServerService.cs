namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;

/// <summary>
/// Owns the relational connection; dispose it to release resources.
/// </summary>
public interface IRelationalServerService: IDisposable
{
    /// <summary>
    /// Connection string used for this relational server.
    /// </summary>
    string ConnectionString { get; }
    // 
    // Datasource Server State
    // 
    bool GetServerStatus();
    // get raw connection object..
    object GetConnection();
}
