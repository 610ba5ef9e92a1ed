using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// Tracks the cellsets created through this connection; disposing it destroys every tracked
  /// cellset on the server.
  /// </summary>
  public class Cellsets : IDisposable, IEnumerable<Cellset>
  {
    private readonly RESTConnection _connection;
    private readonly Version _serverVersion;
    private List<Cellset> _items;
    private bool _disposed;
    private object _lock = new object();

    private Cellsets()
    {
      _disposed = false;
      _items = new List<Cellset>();
    }

    internal Cellsets(RESTConnection cachedConnection, Version serverVersion) : this()
    {
      _connection = cachedConnection;
      _serverVersion = serverVersion;
    }

    /// <summary>
    /// Returns the number of items in the collection.
    /// </summary>
    public uint Count => (uint)(_items?.Count ?? 0);
    /// <summary>
    /// Gets a Cellset by its index within the collection.
    /// </summary>
    /// <param name="index">The item index in the collection.</param>
    /// <returns>The Cellset object requested.</returns>
    public Cellset this[int index]
    {
      get
      {
        lock (_lock)
        {
          if (_items != null && index >= 0 && index < _items.Count)
          {
            return _items[index];
          }
          throw new ArgumentOutOfRangeException("Cellset not found at index: " + index);
        }
      }
    }
    /// <summary>
    /// Gets a Cellset by its item id.
    /// </summary>
    /// <param name="id">The item id.</param>
    /// <returns>The Cellset object requested.</returns>
    public Cellset this[string id]
    {
      get
      {
        lock (_lock)
        {
          if (_items != null)
          {
            // Ids match ignoring spaces and case; when nothing matches, null is returned rather
            // than the exception below.
            return _items.Find(i => i.Id.StripSpacesFromString().ToLowerInvariant() == id.StripSpacesFromString().ToLowerInvariant());
          }
          throw new ArgumentOutOfRangeException("Cellset not found: " + id);
        }
      }
    }

    /// <summary>
    /// Returns an enumerator for the collection.
    /// </summary>
    /// <returns>An enumerator for the collection.</returns>
    public IEnumerator<Cellset> GetEnumerator()
    {
      return _items.GetEnumerator();
    }
    IEnumerator<Cellset> IEnumerable<Cellset>.GetEnumerator()
    {
      return this.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    /// <summary>
    /// Determines if an item with the specified name exists in the collection.
    /// </summary>
    /// <param name="id">The item name.</param>
    /// <returns>True if an item with that name exists, otherwise False.</returns>
    public bool Exists(string id)
    {
      // Uses the same space- and case-insensitive comparison as the string indexer, so both agree
      // on which ids exist.
      return _items != null && _items.Exists(o => o.Id.StripSpacesFromString().ToUpperInvariant().Equals(id.StripSpacesFromString().ToUpperInvariant()));
    }

    /// <summary>
    /// Creates a new cellset on the TM1 server using the provided MDX query. (POST)
    /// </summary>
    /// <param name="mdxQuery">The MDX query.</param>
    /// <param name="includeAxes">True to include the axes in the cellset response. This is always required
    /// if you set up your cellset using MDX by default. By default, this value is True since MDX is the preferred
    /// way to setup cellsets using the REST API.</param>
    /// <param name="options">Optional cell request options. If no options are supplied, the default options are used.
    /// NULL values are not used.</param>
    /// <returns>The new Cellset from the server, with all applicable axes information included.</returns>
    public Cellset AddCellset(string mdxQuery, bool includeAxes = true, CellRequestOptions options = null)
    {
      if (_connection != null && mdxQuery != null)
      {
        Cellset cellset;
        var query = new RESTCellsetRequestSettings
        {
          ServerVersion = _serverVersion,
          Endpoint = "ExecuteMDX",
          MdxQuery = mdxQuery,
          Options = options
        };
        // With axes the full create task is used; without them only cell values come back, and
        // Axes stays null until the cellset is destroyed.
        if (includeAxes)
        {
          var response = RESTFactory.RunSinglePostQuery<RESTCellsetRequestSettings, CellsetCompleteCreatePostTask>(_connection, CancellationToken.None, "CellsetCompleteCreate", null, query).ConfigureAwait(false).GetAwaiter().GetResult();
          RESTTools.CheckForAndThrowRestResponseException(response);
          cellset = response.ParsedResponseValue;
        }
        else
        {
          var response = RESTFactory.RunSinglePostQuery<RESTCellsetRequestSettings, CellsetCellsOnlyCreatePostTask>(_connection, CancellationToken.None, "CellsetOnlyCellsCreate", null, query).ConfigureAwait(false).GetAwaiter().GetResult();
          RESTTools.CheckForAndThrowRestResponseException(response);
          cellset = response.ParsedResponseValue;
        }
        // The cellset is added to the collection only after the server response has been checked,
        // so failed creates are never tracked.
        lock (_lock)
        {
          _items.Add(cellset);
        }
        return cellset;
      }
      else throw new ArgumentException("One or more parameters needed to create the cellset are invalid.");
    }
    /// <summary>
    /// Creates a new cellset on the TM1 server using a view on the server, which will make the view the 
    /// default "window" or slice of the cube's data. This is the same format as using ExecuteView() using
    /// the Rushmore object model. Including axes in the response is always enabled. (POST)
    /// </summary>
    /// <param name="cubeName">The cube name.</param>
    /// <param name="viewName">The view name.</param>
    /// <param name="privateView">Not used; the view is always executed as a native view.</param>
    /// <param name="options">Optional cell request options. If no options are supplied, the default options are used.
    /// NULL values are not used.</param>
    /// <returns>The new Cellset from the server, with all applicable axes information included.</returns>
    public Cellset AddCellset(string cubeName, string viewName, bool privateView = false, CellRequestOptions options = null)
    {
      if (_connection != null && cubeName != null && viewName != null)
      {
        // Cube and view names are concatenated into the URL unencoded, unlike the chore name,
        // which is encoded.
        var endpoint = string.Concat("Cubes('", cubeName, "')/Views('", viewName, "')/tm1.NativeView/tm1.Execute");
        var query = new RESTCellsetRequestSettings
        {
          ServerVersion = _serverVersion,
          Endpoint = endpoint,
          MdxQuery = null,
          Options = options
        };
        var response = RESTFactory.RunSinglePostQuery<RESTCellsetRequestSettings, CellsetCompleteCreatePostTask>(_connection, CancellationToken.None, "CellsetCreate", null, query).ConfigureAwait(false).GetAwaiter().GetResult();
        RESTTools.CheckForAndThrowRestResponseException(response);
        var cellset = response.ParsedResponseValue;
        lock (_lock)
        {
          _items.Add(cellset);
        }
        return cellset;
      }
      else throw new ArgumentException("One or more parameters needed to create the cellset are invalid.");
    }
    /// <summary>
    /// Deletes a server-side cellset by its id. (DELETE)
    /// </summary>
    /// <param name="cellsetId">The cellset unique id.</param>
    public void DeleteCellset(string cellsetId)
    {
      lock (_lock)
      {
        // Exists and the indexer take the same lock again, which works because Monitor locks are
        // re-entrant on one thread.
        if (_connection != null && cellsetId != null && Exists(cellsetId))
        {
          var cellset = this[cellsetId];
          // Destroy runs before removal, so if the server delete throws, the cellset stays in the
          // collection.
          cellset.Destroy();
          _items.Remove(cellset);
        }
        else throw new ArgumentException("Unable to find cellset to be deleted.");
      }
    }
    /// <summary>
    /// Refreshes the collection of cellsets. Cellset items inside of the collection that have
    /// been modified will not be refreshed.
    /// </summary>
    public void Refresh()
    {
      lock (_lock)
      {
        _items = new List<Cellset>(_items);
      }
    }
    /// <summary>
    /// Releases resources used by the and optionally releases the managed resources.
    /// </summary>
    public void Dispose()
    {
      // Each tracked cellset is destroyed on the server in turn; an exception from one stops the
      // loop and leaves _disposed false.
      lock (_lock)
      {
        if (!_disposed)
        {
          foreach (var cs in _items)
          {
            cs.Destroy();
          }
          _items.Clear();
          _disposed = true;
        }
      }
    }
  }
}
