using System;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// A scheduled job whose setters mark it Changed on a real value change; Changed blocks Execute,
  /// and saving is not available.
  /// </summary>
  public class Chore: ITrackChanges
  {
    private readonly RESTConnection _connection;
    private DateTimeOffset _startTime;
    private bool _isDstSensitive;
    private bool _isActive;
    private ChoreExecutionMode _executionMode;
    private TimeSpan _executionFrequency;
    private ChoreSteps _choreSteps;

    private Chore()
    {
      this.Changed = false;
    }

    /// <summary>
    /// OriginalJson keeps the server definition as received, and the typed fields are supplied
    /// separately by the caller.
    /// </summary>
    internal Chore(RESTConnection cachedConnection, JToken chore, string name, DateTimeOffset startTime, bool dstSensitive, bool active, ChoreExecutionMode executionMode, TimeSpan frequency) : this()
    {
      _connection = cachedConnection;
      this.Name = name;
      _startTime = startTime;
      _isDstSensitive = dstSensitive;
      _isActive = active;
      _executionMode = executionMode;
      _executionFrequency = frequency;
      this.OriginalJson = chore.ToString();
    }

    /// <summary>
    /// The non-changeable, original chore name.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Indicates if the chore is in an active or inactive state. Once this value is changed,
    /// <see cref="Changed"/> will be set to True, indicating the chore needs to be saved.
    /// </summary>
    public bool IsActive { get { return _isActive; } set { if (value != _isActive) { _isActive = value; this.Changed = true; } } }
    /// <summary>
    /// The chore schedule start time. This is based on the server's time zone, which is returned
    /// in the DateTimeOffset value in the server's UTC Offset.
    /// </summary>
    public DateTimeOffset StartTime { get { return _startTime; } set { if (value != _startTime) { _startTime = value; this.Changed = true; } } }
    /// <summary>
    /// Indicates if daylight saving time is respected for this chore.
    /// </summary>
    public bool IsDstSensitive { get { return _isDstSensitive; } set { if (value != _isDstSensitive) { _isDstSensitive = value; this.Changed = true; } } }
    /// <summary>
    /// The chore's execution mode.
    /// </summary>
    public ChoreExecutionMode ExecutionMode { get { return _executionMode; } set { if (value != _executionMode) { _executionMode = value; this.Changed = true; } } }
    /// <summary>
    /// The chore's execution frequency.
    /// </summary>
    public TimeSpan ExecutionFrequency { get { return _executionFrequency; } set { if (value != _executionFrequency) { _executionFrequency = value; this.Changed = true; } } }
    /// <summary>
    /// The next scheduled execution time.
    /// </summary>
    public DateTimeOffset NextScheduledExecution
    {
      get
      {
        // Steps forward from StartTime by ExecutionFrequency until passing the present; for
        // example a start at 09:00 with 1 hour at 11:30 gives 12:00. A start in the future still
        // moves one step ahead.
        if (this.ExecutionFrequency <= TimeSpan.Zero) return this.StartTime;
        DateTimeOffset nextExecutionTime = DateTimeOffset.MinValue;
        do
        {
          // A zero or negative frequency never moves past the current time, so it is handled before
          // this loop.
          nextExecutionTime = (nextExecutionTime == DateTimeOffset.MinValue ? this.StartTime : nextExecutionTime).Add(this.ExecutionFrequency);
        } while (nextExecutionTime <= DateTimeOffset.UtcNow);
        return nextExecutionTime;
      }
    }
    /// <summary>
    /// The steps associated with the chore.
    /// </summary>
    public ChoreSteps Steps
    {
      // Steps are created lazily on first access and then reused; Refresh does nothing before that
      // first access.
      get { return _choreSteps ?? (_choreSteps = new ChoreSteps(_connection, this.Name)); }
    }
    /// <summary>
    /// Object attributes.
    /// </summary>
    public AttributeValues ObjectAttributes { get; }
    /// <summary>
    /// True if options have been changed but not saved to the server yet.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// The original chore definition as retrieved from the server.
    /// </summary>
    public string OriginalJson { get; set; }

    /// <summary>
    /// Reloads the steps collection from the server.
    /// </summary>
    public void Refresh()
    {
      _choreSteps?.Refresh();
    }
    /// <summary>
    /// Attempts to start the chore on the server using its current settings. The new schedule is not saved
    /// for this change to persist, so if any changes to the chore are detected (<see cref="Changed"/> is True), 
    /// an exception will be thrown. If a chore is currently running, or changes are detected that need to be saved, 
    /// an exception will be thrown.
    /// A <see cref="ChoreExecuteResponse"/> will be returned with details of if the process completed and 
    /// was successful along with error details if the execution failed. An execution failure can be a timeout, runtime exception, 
    /// or instance conflict due to duplicately named objects on the server, causing a sync conflict.
    /// </summary>
    public ChoreExecuteResponse Execute(bool sendAsyncRequest = false)
    {
      // A modified chore is refused with a failure response rather than an exception, because its
      // changes cannot be saved.
      if (this.Changed) return new ChoreExecuteResponse(false, "Execution of chore '" + this.Name + "' failed: this chore has been modified and needs to be saved before execution.");
      else if (_connection != null)
      {
        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();
        // The chore name is URL-encoded before it goes into the entity path.
        var response = RESTFactory.RunSinglePostQuery<ChoreExecutePostTask>(_connection, System.Threading.CancellationToken.None, "ChoreExecute", string.Concat("Chores('", RESTTools.EncodeEntityNameForUrlString(this.Name), "')/tm1.Execute"), sendAsyncRequest).ConfigureAwait(false).GetAwaiter().GetResult();
        stopwatch.Stop();
        // The elapsed time measured here is not placed in the response.
        return response.ParsedResponseValue;
      }
      else return new ChoreExecuteResponse(false, "Execution of chore '" + this.Name + "' failed: Not connected to server.");
    }
    /// <summary>
    /// Saving a modified chore is not supported; this method always throws a <see cref="NotImplementedException"/>.
    /// </summary>
    public void Save()
    {
      throw new NotImplementedException("Save is not yet implemented.");
    }
  }
}
