using System;
using System.Collections.Generic;
using System.Threading;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// A server-side result set; cells and axes stay readable after Destroy, while writes and further
  /// deletes are refused.
  /// </summary>
  public class Cellset
  {
    private readonly RESTConnection _connection;
    private List<Cell> _cells;
    private List<Axis> _axes;
    private object _lock = new object();

    private Cellset()
    {

    }

    internal Cellset(RESTConnection cachedConnection, string id, List<Cell> cells = null, List<Axis> axes = null) : this()
    {
      _connection = cachedConnection;
      this.Id = id;
      this._cells = cells;
      this._axes = axes;
      this.Destroyed = false;
    }

    /// <summary>
    /// The cellset unique id.
    /// </summary>
    public string Id { get; }
    /// <summary>
    /// The cell values and associated metadata orginating from the cellset. These are also available via
    /// the <see cref="Axes"/> property.
    /// </summary>
    public List<Cell> Cells
    {
      get
      {
        lock (_lock)
        {
          // Once destroyed, a cellset that never held cells returns an empty list instead of null;
          // before destruction a null list is returned as is.
          if (_cells == null && Destroyed)
          {
            _cells = new List<Cell>(0);
          }
          return _cells;
        }
      }
    }
    /// <summary>
    /// The axes for the cellset originating from the server.
    /// </summary>
    public List<Axis> Axes
    {
      get
      {
        lock (_lock)
        {
          // Same rule as Cells: an empty list is substituted only after the cellset has been
          // destroyed.
          if (_axes == null && Destroyed)
          {
            _axes = new List<Axis>(0);
          }
          return _axes;
        }
      }
    }
    /// <summary>
    /// True once a successful call to destroy the cellset on the server has been completed. This allows
    /// the cellset to be accessed after destruction (read-only), but does not allow write-back or additional actions.
    /// </summary>
    public bool Destroyed { get; private set; }

    /// <summary>
    /// Updates a value using a cell's ordinal (flattened ordinal) position. Note: cells can contain one or more null values which
    /// will be left as null. If you want the null values to be accounted for in the flattended tuple, you can
    /// find the null positions using the <see cref="Cell.Value"/> property on each cell. The system assumes
    /// a flattended or one dimensional collection of cells; otherwise cell set updates will be out of sync 
    /// with the server-side axes positions.
    /// </summary>
    /// <param name="value">
    /// The cell value - number or string.
    /// </param>
    /// <param name="ordinal">The (int) cell ordinal within the tuple.</param>
    /// <param name="changeSetId">The ChangeSetId to cluster the updates together.
    /// The same Id has to be used with the other updates in the same transaction</param>
    public void SetValue(double value, int ordinal, string changeSetId = null)
    {
      ApplySetValueOperation(value, ordinal, ordinal, changeSetId);
    }
    /// <summary>
    /// Updates a value using a cell's ordinal (flattened ordinal) position. Note: cells can contain one or more null values which
    /// will be left as null. If you want the null values to be accounted for in the flattended tuple, you can
    /// find the null positions using the <see cref="Cell.Value"/> property on each cell. The system assumes
    /// a flattended or one dimensional collection of cells; otherwise cell set updates will be out of sync 
    /// with the server-side axes positions.
    /// </summary>
    /// <param name="value">
    /// The cell value - number or string.
    /// </param>
    /// <param name="ordinal">The (int) cell ordinal within the tuple.</param>
    /// <param name="changeSetId">The ChangeSetId to cluster the updates together.
    /// The same Id has to be used with the other updates in the same transaction</param>
    public void SetValue(string value, int ordinal, string changeSetId = null)
    {
      ApplySetValueOperation(value, ordinal, ordinal, changeSetId);
    }
    /// <summary>
    /// Updates multiple values at once using their cells' ordinal (flattened ordinal) positions. Note: cells can contain one or more null values which
    /// will be left as null. If you want the null values to be accounted for in the flattended tuple, you can
    /// find the null positions using the <see cref="Cell.Value"/> property on each cell. The system assumes
    /// a flattended or one dimensional collection of cells; otherwise cell set updates will be out of sync 
    /// with the server-side axes positions.
    /// </summary>
    /// <param name="value">
    /// The cell value - number or string.
    /// </param>
    /// <param name="startOrdinal">The (int) cell ordinal within the tuple to start the cell value update.</param>
    /// <param name="endOrdinal"> The (int) cell ordinal within the tuple to end the cell value update.</param>
    /// <param name="changeSetId">The ChangeSetId to cluster the updates together.
    /// The same Id has to be used with the other updates in the same transaction</param>
    public void SetValue(double value, int startOrdinal, int endOrdinal, string changeSetId = null)
    {
      ApplySetValueOperation(value, startOrdinal, endOrdinal, changeSetId);
    }
    /// <summary>
    /// Updates multiple values at once using their cells' ordinal (flattened ordinal) positions. Note: cells can contain one or more null values which
    /// will be left as null. If you want the null values to be accounted for in the flattended tuple, you can
    /// find the null positions using the <see cref="Cell.Value"/> property on each cell. The system assumes
    /// a flattended or one dimensional collection of cells; otherwise cell set updates will be out of sync 
    /// with the server-side axes positions.
    /// </summary>
    /// <param name="value">
    /// The cell value - number or string.
    /// </param>
    /// <param name="startOrdinal">The (int) cell ordinal within the tuple to start the cell value update.</param>
    /// <param name="endOrdinal"> The (int) cell ordinal within the tuple to end the cell value update.</param>
    /// <param name="changeSetId">The ChangeSetId to cluster the updates together.
    /// The same Id has to be used with the other updates in the same transaction</param>
    public void SetValue(string value, int startOrdinal, int endOrdinal, string changeSetId = null)
    {
      ApplySetValueOperation(value, startOrdinal, endOrdinal, changeSetId);
    }

    /// <summary>
    /// This creates an update object that can be used to update multiple values on the server concurrently. Note: cells can contain one or more null values which
    /// will be left as null. If you want the null values to be accounted for in the flattended tuple, you can
    /// find the null positions using the <see cref="Cell.Value"/> property on each cell. The system assumes
    /// a flattended or one dimensional collection of cells; otherwise cell set updates will be out of sync 
    /// with the server-side axes positions.
    /// </summary>
    /// <param name="updates">
    /// Is a list of tuples. With each tuple being the cell position and the value to update on the cell at the specified position.
    /// The new value can be a string or a numeric value.
    /// The previous value for the cell can be of any type in the list, but all the new values in the list need to be the same type.
    /// https://www.ibm.com/docs/en/planning-analytics/2.1.0?topic=api-updating-cell-using-cellset-id-rest-method
    /// </param>
    /// <param name="changeSetId">The ChangeSetId to cluster the updates together.
    /// The same Id has to be used with the other updates in the same transaction</param>
    public void SetValues(List<Tuple<int, object>> updates, string changeSetId = null)
    {
      // A null connection or a destroyed cellset throws before the updates list is checked.
      if (_connection != null && !this.Destroyed)
      {
        if (updates != null)
        {
          var updateValuesDef = new CellsetUpdateValuesDefinition { ValuesToUpdate = updates, ChangeSetId = changeSetId };
          // All updates are sent in a single POST, and an error response from the server is thrown
          // as an exception.
          RESTTools.CheckForAndThrowRestResponseException(RESTFactory.RunSinglePostQuery<CellsetUpdateValuesDefinition, CellsetUpdatesPostTask>(_connection, CancellationToken.None, "CellsetUpdateValues", $"Cellsets('{this.Id}')/{updateValuesDef.RestAction}{updateValuesDef.RestQueryParameters}", updateValuesDef, false, true).ConfigureAwait(false).GetAwaiter().GetResult());
        }
        else throw new ArgumentException("One or more of the specified parameters is invalid.");
      }
      else throw new InvalidOperationException("The connection or cellset is no longer valid.");
    }
    /// <summary>
    /// Destroys the cell data on the server.
    /// </summary>
    public void Destroy()
    {
      lock (_lock)
      {
        // Repeated calls are a no-op, so Destroy can run both from DeleteCellset and from
        // disposing the collection.
        if (Destroyed) return;
        RESTTools.CheckForAndThrowRestResponseException(RESTFactory.RunSingleDeleteQuery<CellsetDeleteTask>(_connection, CancellationToken.None, "CellsetDelete", $"Cellsets('{this.Id}')", null, false, true).ConfigureAwait(false).GetAwaiter().GetResult());
        // Destroyed is set only after the delete succeeds, so a failed delete leaves the cellset
        // writable and lets Destroy be retried.
        this.Destroyed = true;
      }
    }
    /// <summary>
    /// Validates the state and range, then sends one POST per ordinal when the range spans more
    /// than one cell.
    /// </summary>
    private void ApplySetValueOperation(object value, int startOrdinal, int endOrdinal, string changeSetId = null)
    {
      if (_connection != null && !this.Destroyed)
      {
        if (startOrdinal >= 0)
        {
          // For a range, each ordinal is posted on its own; for example 3 to 5 makes three
          // requests for 3, 4 and 5, and a failure partway leaves the earlier ones applied.
          if (endOrdinal > startOrdinal)
          {
            for (int i = startOrdinal; i <= endOrdinal; i++)
            {
              var valueToUpdate = new CellsetUpdateValueDefinition { BeginOrdinal = i, EndOrdinal = i, ValueToUpdate = value, ChangeSetId = changeSetId };
              RESTTools.CheckForAndThrowRestResponseException(RESTFactory.RunSinglePostQuery<CellsetUpdateValueDefinition, CellsetUpdatePostTask>(_connection, CancellationToken.None, "CellsetUpdate", $"Cellsets('{this.Id}')/{valueToUpdate.RestAction}{valueToUpdate.RestQueryParameters}", valueToUpdate, false, true).ConfigureAwait(false).GetAwaiter().GetResult());
            }
          }
          else
          {
            // When the end does not exceed the start, one request is sent with both bounds
            // unchanged, so an end below the start is passed to the server as given.
            var valueToUpdate = new CellsetUpdateValueDefinition { BeginOrdinal = startOrdinal, EndOrdinal = endOrdinal, ValueToUpdate = value, ChangeSetId = changeSetId };
            RESTTools.CheckForAndThrowRestResponseException(RESTFactory.RunSinglePostQuery<CellsetUpdateValueDefinition, CellsetUpdatePostTask>(_connection, CancellationToken.None, "CellsetUpdate", $"Cellsets('{this.Id}')/{valueToUpdate.RestAction}{valueToUpdate.RestQueryParameters}", valueToUpdate, false, true).ConfigureAwait(false).GetAwaiter().GetResult());
          }
        }
        else throw new ArgumentException("One or more of the specified parameters is invalid.");
      }
      else throw new InvalidOperationException("The connection or cellset is no longer valid.");
    }
  }
}
