/*
 * Keeps a snapshot of the server's threads: overall counts by state plus a list narrowed by
 * filters. Refresh resets everything, sends one batch of four count queries and one list query
 * over the shared connection, blocks until they finish, and copies back each result that
 * validated. The list query is filtered either by the enum flags or by free string lists.
 * Assigning any of the four filter properties triggers a Refresh at once, and the counts ignore
 * both filter kinds.
 */
using System;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.RESTUtils.JSONToken;

namespace ElneNia.TM1.REST.Server;

public class ServerThreads
{
    private const ThreadStateFilters DefaultFilterState = ThreadStateFilters.All;
    private const ThreadTypeFilters DefaultFilterType = ThreadTypeFilters.All;

    private readonly RESTConnection _connection;

    private uint _count;
    private uint _idleCount;
    private uint _runningCount;
    private uint _waitCount;
    private List<ServerThread> _items;
    private DateTime _lastRefreshed;
    private ThreadStateFilters? _stateFilters;
    private ThreadTypeFilters? _typeFilters;
    private List<string>? _stateFiltersList;
    private List<string>? _typeFiltersList;
    
    /// <summary>
    /// Starts with no filtering: both enums are All and both lists are empty. Nothing is fetched
    /// here, so Items is null and every count is 0 until Refresh runs.
    /// </summary>
    private ServerThreads()
    {
        _stateFilters = DefaultFilterState;
        _typeFilters = DefaultFilterType;
        _stateFiltersList = [];
        _typeFiltersList = [];
    }

    internal ServerThreads(RESTConnection cachedConnection) : this()
    {
        _connection = cachedConnection;
    }

    public string ServerName => _connection.ServerName;

    public uint Count => _count;

    /// <summary>
    /// Counts threads that are not idle, clamped at 0: Count 10 and IdleThreadCount 7 give 3, while
    /// Count 0 gives 0.
    /// </summary>
    public uint ActiveThreadCount => _count <= _idleCount ? 0 : _count - _idleCount;

    public uint IdleThreadCount => _idleCount;

    public uint RunningThreadCount => _runningCount;

    public uint WaitingThreadCount => _waitCount;

    /// <summary>
    /// Read when the list query is built, so a change takes effect at the next Refresh; setting it
    /// does not refresh.
    /// </summary>
    public bool ExcludeCurrentSession { get; set; }


    public ThreadStateFilters StateFilters
    {
        get => _stateFilters ?? ThreadStateFilters.All;
        set
        {
            _stateFilters = value;
            // Each assignment costs a blocking round trip to the server, and it uses the enum
            // filters even if string lists were set earlier.
            Refresh();
        }
    }

    /// <summary>
    /// Assigning a list refreshes using the string lists, not the enum filters. A null list here
    /// applies no state filter during that refresh.
    /// </summary>
    public List<string>? StateFiltersList
    {
        get => _stateFiltersList;
        set
        {
            _stateFiltersList = value;
            Refresh(useFiltersList:true);
        }
    }

    public ThreadTypeFilters TypeFilters
    {
        get => _typeFilters ?? ThreadTypeFilters.All;
        set
        {
            _typeFilters = value;
            Refresh();
        }
    }

    public List<string>? TypeFiltersList
    {
        get => _typeFiltersList;
        set
        {
            _typeFiltersList = value;
            Refresh(useFiltersList:true);
        }
    }

    public IReadOnlyList<ServerThread> Items => _items;

    public DateTime LastRefreshed => _lastRefreshed;
    
    public void Refresh(bool useFiltersList=false)
    {
        lock (this)
        {
            // Resetting first means a missing connection or a failed query leaves zero counts and
            // an empty list rather than stale values; LastRefreshed uses local time.
            _count = 0;
            _idleCount = 0;
            _runningCount = 0;
            _waitCount = 0;
            _items = [];
            _lastRefreshed = DateTime.Now;

            if (_connection == null)
                return;

            SimpleGetBatch batchGet = new(_connection);
            // Only the Run count excludes this connection's own session; NonIdle, Wait and Total
            // count every thread.
            batchGet.Add(new SimpleListCountGetTask
            {
                Id = "Run",
                RESTQuery =
                    $"Threads/$count?$filter=startswith(State,'Run') eq true and SessionID ne {_connection.SessionId}&$format=text/plain"
            });
            batchGet.Add(new SimpleListCountGetTask
            {
                Id = "NonIdle",
                RESTQuery = "Threads/$count?$filter=not startswith(State,'Idle') eq true&$format=text/plain"
            });
            batchGet.Add(new SimpleListCountGetTask
            {
                Id = "Wait",
                RESTQuery = "Threads/$count?$filter=startswith(State,'Wait') eq true&$format=text/plain"
            });
            batchGet.Add(new SimpleListCountGetTask
            {
                Id = "Total",
                RESTQuery = "Threads/$count?$format=text/plain"
            });
            // Both branches give the list task the same Id, FilteredList, so the lookup below does
            // not depend on which filter kind was used.
            if (useFiltersList)
            {
                batchGet.Add(new ThreadListGetTask
                {
                    Id = "FilteredList",
                    RESTQuery =
                        "Threads?$select=ID,Type,Name,Context,State,Function,ObjectType,ObjectName,RLocks,IXLocks,WLocks,ElapsedTime,WaitTime,Info&$expand=Session" +
                        GetThreadsQueryFilterListString()
                });    
            }
            else
            {
                batchGet.Add(new ThreadListGetTask
                {
                    Id = "FilteredList",
                    RESTQuery =
                        "Threads?$select=ID,Type,Name,Context,State,Function,ObjectType,ObjectName,RLocks,IXLocks,WLocks,ElapsedTime,WaitTime,Info&$expand=Session" +
                        GetThreadsQueryFilterString()
                });
            }

            batchGet.ExecuteAllTasks().ConfigureAwait(false).GetAwaiter().GetResult();

            SimpleListCountGetTask? totalThreadsTask = batchGet["Total"] as SimpleListCountGetTask;
            SimpleListCountGetTask? runningThreadsTask = batchGet["Run"] as SimpleListCountGetTask;
            SimpleListCountGetTask? nonIdleThreadsTask = batchGet["NonIdle"] as SimpleListCountGetTask;
            SimpleListCountGetTask? waitingThreadsTask = batchGet["Wait"] as SimpleListCountGetTask;
            ThreadListGetTask? filteredThreadsTask = batchGet["FilteredList"] as ThreadListGetTask;
            // Each count is taken only when its task validated and parsed cleanly; a null parsed
            // value or any failure gives 0.
            _count = (uint)(totalThreadsTask?.ValidateTask() == true && totalThreadsTask.ResponseParseException == null ? totalThreadsTask.ParsedResponseValue ?? 0 : 0);
            _runningCount = (uint)(runningThreadsTask?.ValidateTask() == true && runningThreadsTask.ResponseParseException == null ? runningThreadsTask.ParsedResponseValue ?? 0 : 0);
            _waitCount = (uint)(waitingThreadsTask?.ValidateTask() == true && waitingThreadsTask.ResponseParseException == null ? waitingThreadsTask.ParsedResponseValue ?? 0 : 0);
            uint nonIdleThreadCount = (uint)(nonIdleThreadsTask?.ValidateTask() == true && nonIdleThreadsTask.ResponseParseException == null ? nonIdleThreadsTask.ParsedResponseValue ?? 0 : 0);
            // Idle is Total minus NonIdle, so 10 and 3 give 7. If NonIdle exceeds Total, as with 4
            // and 6, idle falls back to Total, 4, instead of wrapping around as unsigned
            // subtraction would.
            _idleCount = _count >= nonIdleThreadCount ? _count - nonIdleThreadCount : _count;
            if (filteredThreadsTask?.ValidateTask() == true && filteredThreadsTask.ResponseParseException == null)
            {
                _items = filteredThreadsTask.ParsedResponseValue;
            }
        }
    }

    /// <summary>
    /// Builds the "&amp;$filter=" suffix from the enum flags. Clauses inside the state group and
    /// inside the type group are joined with or, each group is wrapped in parentheses, and groups
    /// are joined with and. With nothing to filter it returns an empty string, so the query is sent
    /// unfiltered.
    /// </summary>
    private string GetThreadsQueryFilterString()
    {
        List<string> filters = [];
        if (ExcludeCurrentSession)
        {
            filters.Add($"(SessionID ne {_connection.SessionId})");
        }

        List<string> stateQueries = [];
        if (StateFilters != ThreadStateFilters.All)
        {
            // Only an exact Active value takes this branch, which covers every non-idle state with
            // one clause.
            if (StateFilters == ThreadStateFilters.Active)
            {
                stateQueries.Add("not startswith(State,'Idle')");
            }
            else
            {
                // Each bit test adds a clause when all of that flag's bits are present, so a
                // combined value yields several startswith clauses.
                if ((StateFilters & ThreadStateFilters.Idle) == ThreadStateFilters.Idle)
                    stateQueries.Add("startswith(State,'Idle')");
                if ((StateFilters & ThreadStateFilters.Run) == ThreadStateFilters.Run)
                    stateQueries.Add("startswith(State,'Run')");
                if ((StateFilters & ThreadStateFilters.Wait) == ThreadStateFilters.Wait)
                    stateQueries.Add("startswith(State,'Wait')");
                if ((StateFilters & ThreadStateFilters.Commit) == ThreadStateFilters.Commit)
                    stateQueries.Add("startswith(State,'Commit')");
                if ((StateFilters & ThreadStateFilters.Rollback) == ThreadStateFilters.Rollback)
                    stateQueries.Add("startswith(State,'Rollback')");
                if ((StateFilters & ThreadStateFilters.Login) == ThreadStateFilters.Login)
                    stateQueries.Add("startswith(State,'Login')");
            }
        }

        if (stateQueries.Count > 0)
            filters.Add($"({string.Join(" or  ", stateQueries)})");

        List<string> typeQueries = [];
        if (TypeFilters != ThreadTypeFilters.All)
        {
            if ((TypeFilters & ThreadTypeFilters.System) == ThreadTypeFilters.System)
                typeQueries.Add("Type eq ibm.tm1.api.v1.ThreadType'System'");
            if ((TypeFilters & ThreadTypeFilters.User) == ThreadTypeFilters.User)
                typeQueries.Add("Type eq ibm.tm1.api.v1.ThreadType'User'");
            if ((TypeFilters & ThreadTypeFilters.Worker) == ThreadTypeFilters.Worker)
                typeQueries.Add(@"Type eq ibm.tm1.api.v1.ThreadType'Worker'");
            if ((TypeFilters & ThreadTypeFilters.Chore) == ThreadTypeFilters.Chore)
                typeQueries.Add(@"Type eq ibm.tm1.api.v1.ThreadType'Chore'");
        }

        if (typeQueries.Count > 0)
            filters.Add($"({string.Join(@" or ", typeQueries)})");

        // For example, a state group of startswith(State,'Wait') and a type group of the User
        // clause produce "&$filter=(startswith(State,'Wait')) and (Type eq
        // ibm.tm1.api.v1.ThreadType'User')".
        return filters.Count > 0 ? $"&$filter={string.Join(@" and ", filters)}" : "";
    }
    
    /// <summary>
    /// Same structure as the enum version, but each string in the lists becomes one clause as
    /// given.
    /// </summary>
    private string GetThreadsQueryFilterListString()
    {
        List<string> filters = [];
        if (ExcludeCurrentSession)
        {
            filters.Add($"(SessionID ne {_connection.SessionId})");
        }

        List<string> stateQueries = [];
        if (StateFiltersList != null && StateFiltersList.Count != 0)
        {
            foreach (var _state in StateFiltersList)
            {
                // Single quotes are doubled to escape them inside the OData string literal, so
                // Run'x becomes 'Run''x'; a null entry concatenates as empty, giving
                // startswith(State,'').
                stateQueries.Add("startswith(State,'" + _state?.Replace("'", "''") + "')");
            }
        }

        if (stateQueries.Count > 0)
            filters.Add($"({string.Join(" or ", stateQueries)})");

        List<string> typeQueries = [];
        if (TypeFiltersList != null && TypeFiltersList.Count != 0)
        {
            foreach (var _type in TypeFiltersList)
            {
                // Type names are spliced into the enum literal after the same quote doubling; a
                // null or empty list adds no type group.
                typeQueries.Add(@"Type eq ibm.tm1.api.v1.ThreadType'" + _type?.Replace("'", "''") + "'");
            }
        }
            
        if (typeQueries.Count > 0)
            filters.Add($"({string.Join(@" or ", typeQueries)})");

        return filters.Count > 0 ? $"&$filter={string.Join(@" and ", filters)}" : "";
    }
}
