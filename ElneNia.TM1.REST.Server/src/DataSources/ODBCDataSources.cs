using System;
using System.Collections;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server.DataSources;

/// <summary>
///     An ODBC data source that the server knows, by name and description.
/// </summary>
public class ODBCDataSource
{
    private readonly RESTConnection _connection;

    internal ODBCDataSource(RESTConnection cachedConnection, string name, string description)
    {
        _connection = cachedConnection;
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }
}

/// <summary>
///     The server's ODBC data sources, loaded on first access like the other collections.
/// </summary>
public class ODBCDataSources : IEnumerable<ODBCDataSource>
{
    private readonly RESTConnection _connection;
    private readonly object _lock = new object();
    private List<ODBCDataSource> _items;

    internal ODBCDataSources(RESTConnection cachedConnection)
    {
        _connection = cachedConnection;
    }

    public int Count => Items.Count;

    /// <summary>
    /// Name lookup ignores case and spaces; an unknown name gives null.
    /// </summary>
    public ODBCDataSource this[string name] => Items.Find(i => StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() == StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant());

    public IEnumerator<ODBCDataSource> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Refresh()
    {
        _items = null;
    }

    private List<ODBCDataSource> Items
    {
        get
        {
            lock (_lock)
            {
                if (_items == null)
                {
                    // A failed request leaves an empty list, as the other collections do.
                    _items = new List<ODBCDataSource>(0);
                    if (_connection != null)
                    {
                        using (var task = RESTFactory.RunSingleGetQuery<ODBCDataSourceListGetTask>(_connection, default(System.Threading.CancellationToken), "ODBCDataSources", "ODBCDataSources?$select=Name,Description").ConfigureAwait(false).GetAwaiter().GetResult())
                        {
                            if (task.ValidateTask() && task.ResponseParseException == null && task.ParsedResponseValue != null)
                            {
                                _items = task.ParsedResponseValue;
                            }
                        }
                    }
                }
                return _items;
            }
        }
    }
}
