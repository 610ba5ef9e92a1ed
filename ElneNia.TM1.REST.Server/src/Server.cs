using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.AdminHost;
using ElneNia.TM1.REST.Server.Applications;
using ElneNia.TM1.REST.Server.Applications.Dto;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.DataSources;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.RESTUtils.Clients;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// Used to connect to a TM1 Server and retrieve cubes, dimensions and cell data.
  /// </summary>
  public class Server : IServer, IDisposable
  {
    #region Private Fields
    /// <summary>
    /// Logger interface
    /// </summary>
    readonly ILogger _logger;

    /// <summary>
    /// Connection.
    /// </summary>
    private RESTConnection Connection
    {
      get
      {
        return _connection ?? (_connection = new RESTConnection(ServerConnectionConfiguration, _logger));
      }
    }

    private RESTConnection _connection;

    private IServerCredentials _cachedCredentialsForRelogin;

    private Cellsets _cellsets;

    private Groups _groups;

    private Chores _chores;

    private ServerConfiguration _configuration;

    private Cubes _cubes;

    private Dimensions _dimensions;

    private Processes _processes;

    private ServerThreads _threads;

    private ODBCDataSources _odbcDataSources;

    private Session _activeSession;

    /// <summary>
    /// Locking object to ensure that certain common components in here are thread-safe, mostly for the Connect/Disconnect procedure.
    /// </summary>
    private readonly object _lock = new object();
    #endregion Private Fields

    #region Constructor

    /// <summary>
    /// Destructor
    /// </summary>
    ~Server()
    {
      Dispose();
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="logger">Logger</param>
    private Server(ILogger logger)
    {
      _logger = logger;
      ResetConnection(true);
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="serverConnectionConfiguration">Server connection configuration options</param>
    /// <param name="logger">Logger</param>
    public Server(IServerConnectionConfiguration serverConnectionConfiguration, ILogger logger = null) 
      : this(logger ?? NullLogger.Instance)
    {
      ServerConnectionConfiguration = serverConnectionConfiguration;

      // route the connection configuration events to update the connection as needed to keep them synchronized
      ServerConnectionConfiguration.ConfigurationChanged += (object sender, EventArgs args) => 
      { 
        if (Connected) 
        { 
          Disconnect(); 
        } 
        ResetConnection(true); 
      };

      ServerConnectionConfiguration.SessionContextChanged += (object sender, EventArgs args) =>
      { 
        if (args is SessionContextChangedEventArgs ctx)
        {
          UpdateSessionContext(ctx.NewContext);
        }
      };

    }
    #endregion Constructor

    /// <summary>
    /// Disposal
    /// </summary>
    public void Dispose()
    {
      try
      {
        Connection?.Disconnect();
      }
      catch
      {
        // quash the exception
        // lets the app continue
      }
    }

    /// <summary>
    /// Get active session.
    /// </summary>
    public ISession ActiveSession
    {
      get
      {
        lock (_lock)
        {
          if (_activeSession == null)
          {
            using (var task = RESTFactory.RunSingleGetQuery<FullActiveSessionGetTask>(Connection, CancellationToken.None, "FullActiveSession", "ActiveSession?$select=ID,Context&$expand=User($select=Name,FriendlyName,Type,IsActive)").ConfigureAwait(false).GetAwaiter().GetResult())
            {
              RESTTools.CheckForAndThrowRestResponseException(task);
              _activeSession = task.ParsedResponseValue;
            }
          }
          return _activeSession;
        }
      }
    }

    /// <summary>
    /// Get server server authentication method object.
    /// </summary>
    public IServerAuthentication AuthenticationOptions { 
    	get 
    	{ 
    		return Connection.AuthenticationOptions; 
    	}
    }

    /// <summary>
    /// Is the server available? 
    /// </summary>
    /// <remarks>This is set n the Connect method.</remarks>
    public bool Available { get { return Connection.Available; } }

    /// <summary>
    /// Server connection configuration
    /// </summary>
    public IServerConnectionConfiguration ServerConnectionConfiguration { get; }

    /// <summary>
    /// Return a Cellsets object to use in executing a cell retrieval operation.
    /// </summary>
    public Cellsets Cellsets 
    { 
      get
      {
        lock (_lock)
        {
          return _cellsets ?? (_cellsets = new Cellsets(Connection, Version));
        }
      }
    }

    /// <summary>
    /// Return a Chores object to use in executing a chore operation.
    /// </summary>
    public Chores Chores
    {
      get
      {
        lock (_lock)
        {
          return _chores ?? (_chores = new Chores(Connection));
        }
      }
    }

    /// <summary>
    /// Return a Configuration object with information about the server's configuration.
    /// </summary>
    public ServerConfiguration Configuration { 
    	get
    	{
        lock (_lock)
        {
          if (_configuration == null)
          {
            var response = RESTFactory.RunSingleGetQuery<ServerConfigurationGetTask>(Connection, CancellationToken.None, "Config", "Configuration").ConfigureAwait(false).GetAwaiter().GetResult();
            if (response?.ValidateTask() ?? false)
            {
              _configuration = response.ParsedResponseValue;
            }
            response?.Dispose();
          }
          return _configuration;
        }
      }
    	
    }

    /// <OV>
    /// <summary>
    /// Database directory as specified in tm1s.cfg.
    /// </summary>
    /// </OV>
    public string DatabaseDirectory { 
      get
      {
        lock (_lock)
        {
          string val = null;
          if (_connection != null)
          { 
            var response = RESTFactory.RunSingleGetQuery<SimpleConfigurationSettingValueGetTask>(_connection, CancellationToken.None, "DataBaseDirectory", "ActiveConfiguration/Administration/DataBaseDirectory/$value?$format=text/plain").ConfigureAwait(false).GetAwaiter().GetResult();
            if (response?.ValidateTask() ?? false)
            {
              val = (response.ValidateTask() && response.ResponseParseException == null) ? response.ParsedResponseValue : Configuration.DatabaseDirectory;
            }
            response?.Dispose();
          }
          return val;
        }
      } 
    }

    /// <OV>
    /// <summary>
    /// Server logging directory.
    /// </summary>
    /// </OV>
    public string LoggingDirectory { 
      get
      {
        lock (_lock)
        {
          string val = null;
          if (_connection != null)
          {
            var response = RESTFactory.RunSingleGetQuery<SimpleConfigurationSettingValueGetTask>(_connection, CancellationToken.None, "DataBaseDirectory", "ActiveConfiguration/Administration/DebugLog/LoggingDirectory/$value?$format=text/plain").ConfigureAwait(false).GetAwaiter().GetResult();
            if (response?.ValidateTask() ?? false)
            {
              val = (response.ValidateTask() && response.ResponseParseException == null) ? response.ParsedResponseValue : Configuration.DatabaseDirectory;
            }
            response?.Dispose();
          }
          return val;
        }
      }
    }

    /// <summary>
    /// Is the server connected to the server? 
    /// </summary>
    public bool Connected { get { return Connection.Connected; } }

    /// <OV>
    /// <summary>
    /// Return a Cubes object to use in getting one or more cubes.
    /// </summary>
    /// </OV>
    public Cubes Cubes {
      get
      {
        lock (_lock)
        {
          return _cubes ?? (_cubes = new Cubes(Connection, Version));
        }
      }
    }

    /// <summary>
    /// Return a Dimensions object to use in getting one or more dimensions.
    /// </summary>
    public Dimensions Dimensions
    {
      get
      {
        lock (_lock)
        {
          return _dimensions ?? (_dimensions = new Dimensions(Connection, Version));
        }
      }
    }

    /// <summary>
    /// Return a Groups object to use with adding or deleting groups, or getting or setting users within groups.
    /// </summary>
    public Groups Groups
    {
      get
      {
        lock (_lock)
        {
          return _groups ?? (_groups = new Groups(Connection, null));
        }
      }
    }

    /// <OV>
    /// <summary>
    /// Return an ODBCDataSources object to use in adding or deleting a data source.
    /// </summary>
    /// </OV>
    public ODBCDataSources ODBCDataSources
    {
      get
      {
        lock (_lock)
        {
          return _odbcDataSources ?? (_odbcDataSources = new ODBCDataSources(Connection));
        }
      }
    }

    /// <OV>
    /// <summary>
    /// Does the server version support the methods in TM1API?
    /// </summary>
    /// </OV>
    public bool IsSupported { get { return Connection.IsSupported; } }

    /// <summary>
    /// Is the server stopped or starting?
    /// </summary>
    public bool IsStoppedOrStarting { get { return Connection.IsStoppedOrStarting; } }

    /// <summary>
    /// Get server name
    /// </summary>
    public string Name { get { return ServerConnectionConfiguration.Name; } }

    /// <OV>
    /// <summary>
    /// Return a Processes object to use in executing a process.
    /// </summary>
    /// </OV>
    public Processes Processes
    {
      get
      {
        lock (_lock)
        {
          return _processes ?? (_processes = new Processes(Connection));
        }
      }
    }

    /// <summary>
    /// Return an IServerThreads object to use in getting the threads running on the server.
    /// </summary>
    public ServerThreads Threads
    {
      get
      {
        lock (_lock)
        {
          return _threads ?? (_threads = new ServerThreads(Connection));
        }
      }
    }

    /// <OV>
    /// <summary>
    /// Version information for this server.
    /// </summary>
    /// </OV>
    public Version Version
    {
      get
      {
        return Configuration?.ProductVersion ?? Connection.Version;
      }
    }

    /// <OV>
    /// <summary>
    /// Port on which the server listens for non-REST connection requests. This is set in the tm1s.cfg file using HTTPPortNumber: It applies to connections via the Perspectives Excel add-in.
    /// </summary>
    /// </OV>
    public uint NonRestServerPortNumber { get { return Connection?.Properties?.NonRestServerPortNumber ?? 0; } }

    /// <OV>
    /// <summary>
    /// Port on which clients listen for non-REST connection requests. This is set in the tm1s.cfg file using HTTPPortNumber: It applies to connections via the Perspectives Excel add-in
    /// </summary>
    /// </OV>
    public uint NonRestClientPortNumber { get { return Connection?.Properties?.NonRestClientPortNumber ?? 0;  } }

    /// <OV>
    /// <summary>
    /// Port on which clients listen for REST connection requests. This is set in the tm1s.cfg file using HTTPPortNumber: It applies to connections via the Planning Analytics UI, API, and REST API.
    /// </summary>
    /// </OV>
    public uint RestPortNumber { get { return Connection?.Properties?.RestPortNumber ?? 0; } }

    /// <OV>
    /// <summary>
    /// true if the server connection is SSL enabled. Otherwise, false. SSL is specified in the tm1s.cfg file using the IntegratedSecurityMode: entry.
    /// </summary>
    /// </OV>
    public bool UseSsl { get { return Connection?.Properties?.UseSsl ?? false; } }

    /// <OV>
    /// <summary>
    /// When Kerberos is used for authentication this is the security package being used (eg. Negotiate or Kerberos)
    /// </summary>
    /// </OV>
    public string SecurityPackageName { get { return Connection?.Properties?.SecurityPackageName; } }

    /// <OV>
    /// <summary>
    /// When Kerberos or Cognos Gateway is used for authentication this is to SPN of the server to which this connection was established.
    /// </summary>
    /// </OV>
    public string ServicePrincipalName { get { return Connection?.Properties?.ServicePrincipalName; } }

    /// <summary>
    /// When IBM Cloud Pak for Data is used for authentication this is the Uri of the Cloud Pak for Data Platform to which this connection was established.
    /// </summary>
    public string CamUri { get { return Connection?.Properties?.CamUri; } }

    /// <summary>
    /// When IBM Cloud Pak for Data is used for authentication this is the number of seconds between consecutive pings to IBM Cloud Pak for Data Platform
    /// </summary>
    public uint CamPingPassportInterval { get { return Connection?.Properties?.CamPingPassportInterval ?? 0; } }

    /// <OV>
    /// <summary>
    /// Make a TM1 connection to the server.
    /// </summary>
    /// <param name="credentials">Login credentials. Must not be null even for anonymous access.</param>
    /// </OV>
    public void Connect(IServerCredentials credentials)
    {
      lock (_lock)
      {
        _cachedCredentialsForRelogin = credentials;
        Connection.Connect(credentials);
        if (Connected)
        {
          _logger.LogInformation("ElneNia.TM1.REST.Server - User has successfully connected to server with a REST session.");
          OnConnectedToServer();
        }
        else
        {
          if (!Available)
          {
            _logger.LogDebug("ElneNia.TM1.REST.Server - The connection failed because the specified server is unavailable.");
            throw new InvalidOperationException("The connection failed because the specified server is unavailable.");
          }
          else
          {
            if (IsStoppedOrStarting)
            {
              throw new InvalidOperationException("This server is currently stopped or starting up. Please try again later.");
            }
            else
            {
              _logger.LogDebug("ElneNia.TM1.REST.Server - The connection failed because the credentials were invalid.");
              throw new ArgumentException("The connection failed because the specified login credentials were invalid.");
            }
          }
        }
      }
    }

    /// <OV>
    /// <summary>
    /// Disconnect from the server.
    /// </summary>
    /// </OV>
    public void Disconnect()
    {
      lock (_lock)
      {
        Connection.Disconnect();
      }
    }

    /// <summary>
    /// Begin a new change set. A change set tracks the users and the objects that were updated while it is open.
    /// </summary>
    /// <returns>ID of the new change set.</returns>
    public string ChangeSetBegin()
    {
      using (var task = RESTFactory.RunSinglePostQuery<ChangeSetBeginPostTask>(Connection, CancellationToken.None, "ChangeSetStart", "BeginChangeSet")
        .ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        return task.ParsedResponseValue;
      }
    }

    /// <summary>
    /// End a change set.
    /// </summary>
    /// <param name="changeSetId">ID of the change set to end.</param>
    /// <returns>Response value of the end change set request.</returns>
    public int ChangeSetEnd(string changeSetId)
    {
      using (var task = RESTFactory.RunSinglePostQuery<string, ChangeSetEndPostTask>(Connection, CancellationToken.None, "ChangeSetEnd", "EndChangeSet", changeSetId)
        .ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        return task.ParsedResponseValue;
      }
    }

    /// <OV>
    /// <summary>
    /// Make a connection to a cube view. The view is read-only.
    /// </summary>
    /// <param name="cubeName">Name of the cube.</param>
    /// <param name="viewName">Name of the view.</param>
    /// <param name="titleSelections">A dictionary of name-value pairs defining the cube view. The names correspond to the names of the dimensions on the View's Title axis (as listed in the Dimensions tab of the View Properties dialog). The values in each pair identify the element on the specified dimension (the axis) that represents the context.</param>
    /// <param name="suppressZeroColumns">Suppress zero columns in the cube view result.</param>
    /// <param name="suppressZeroRows">Suppress zero rows in the cube view result.</param>
    /// <param name="maxCellsPerRequest">The maximum number of cells to retrieve per chunk for this view result. If set to 0 will use a generated value of 400.</param>
    /// <returns>ViewResultSet</returns>
    /// </OV>
    public ViewResultSet RetrieveCubeView(string cubeName, string viewName, Dictionary<string, string> titleSelections, bool? suppressZeroColumns = null, bool? suppressZeroRows = null, int maxCellsPerRequest = 0)
    {
      return Connection.RetrieveCubeView(cubeName, viewName, titleSelections, suppressZeroColumns, suppressZeroRows, maxCellsPerRequest);
    }

    /// <OV>
    /// <summary>
    /// Get the names of the dimensions on the server.
    /// </summary>
    /// <param name="includeControlDimensions">Include the TM1 control dimensions.</param>
    /// <param name="filters">A filter options object that allows the request to filter the results. Default behavior is not to filter.</param>
    /// <returns>List of dimension names.</returns>
    /// </OV>
    public List<string> GetDimensionList(bool includeControlDimensions = true, FilterDefinitions filters = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get dimension list failed because the server connection is no longer valid.");
        return new List<string>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionList");
      var filterExpression = filters != null ? filters.ToODataFilterExpression() : null;
      var filterString = ((string.IsNullOrWhiteSpace(filterExpression) && includeControlDimensions) ? "" : "&$filter=");
      if (!includeControlDimensions)
      {
        filterString += $"not startswith(Name,'}}')";
      }
      if (!string.IsNullOrWhiteSpace(filterExpression))
      {
        filterString = !includeControlDimensions ? $"{filterString} and ({filterExpression})" : $"{filterString}{filterExpression}";
      }
      var query = $"Dimensions?$select=Name{filterString}";
      var result = new List<string>();
      using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "DimensionNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <OV>
    /// <summary>
    /// Get the names of the cubes on the server.
    /// </summary>
    /// <param name="includeControlCubes">Include the TM1 control cubes.</param>
    /// <param name="filters">A filter options object that allows the request to filter the results. Default behavior is not to filter.</param>
    /// <returns></returns>
    /// </OV>
    public List<string> GetCubeList(bool includeControlCubes = true, FilterDefinitions filters = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get cube list failed because the server connection is no longer valid.");
        return new List<string>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetCubeList");
      var filterString = GetFilterExpressionForQuery(includeControlCubes, filters);
      var query = $"Cubes?$select=Name{filterString}";
      var result = new List<string>();
      using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "CubeNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetCubeList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// Get cube measures dimensions.
    /// </summary>
    /// <param name="includeControlCubes"></param>
    /// <param name="filters"></param>
    /// <returns></returns>
    public Dictionary<string, string> GetCubesMeasuresDimensions(bool includeControlCubes = true, FilterDefinitions filters = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get cube measures dimensions failed because the server connection is no longer valid.");
        return new Dictionary<string, string>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetCubesMeasuresDimensions");
      var filterString = GetFilterExpressionForQuery(includeControlCubes, filters);
      var query = $"Cubes?$select=Name&$expand=MeasuresDimension($select=Name),Dimensions($select=Name){filterString}";
      Dictionary<string, string> result;
      using (var task = RESTFactory.RunSingleGetQuery<CubeMeasuresDimensionsGetTask>(Connection, CancellationToken.None, "CubeMeasuresDimensionsList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetCubeList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }


    private string GetFilterExpressionForQuery(bool includeControlCubes = true, FilterDefinitions filters = null)
    {
      var filterExpression = filters != null ? filters.ToODataFilterExpression() : null;
      var filterString = ((string.IsNullOrWhiteSpace(filterExpression) && includeControlCubes) ? "" : "&$filter=");
      if (!includeControlCubes)
      {
        filterString += $"not startswith(Name, '}}' )";
      }
      if (!string.IsNullOrWhiteSpace(filterExpression))
      {
        filterString = !includeControlCubes ? $"{filterString} and ({filterExpression})" : $"{filterString}{filterExpression}";
      }
      return filterString;
    }

    /// <summary>
    /// Get a list of the cube's dimensions.
    /// </summary>
    /// <param name="cubeName">Name of the cube.</param>
    /// <returns>List of cube dimension names.</returns>
    public List<string> GetCubeDimensionList(string cubeName)
		{
			if (!Connected)
			{
				_logger.LogError("ElneNia.TM1.REST.Server - Get cube dimension list failed because the server connection is no longer valid.");
				return new List<string>();
			}
			Stopwatch methodStopWatch = new Stopwatch();
			methodStopWatch.Start();
			_logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetCubeDimensionList");
			var query = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/Dimensions?$select=Name";
			var result = new List<string>();
			using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "CubeDimensionNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
				result = task.ParsedResponseValue;
			}
			methodStopWatch.Stop();
			_logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetCubeDimensionList in (ms): {methodStopWatch.ElapsedMilliseconds}");
			return result;
		}

		/// <summary>
		/// Get a cube rule object.
		/// </summary>
		/// <param name="cubeName">Name of the cube.</param>
		/// <returns>Cube rule object with the requested rule's information.</returns>
		public ICubeRule GetCubeRule(string cubeName)
		{
			if (!Connected)
			{
				return new CubeRule(string.Empty);
			}
			var query = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/Rules";

			var result = string.Empty;
			using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectValueGetTask>(Connection, CancellationToken.None, "CubeRules", query).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
				result = task.ParsedResponseValue;
			}

			return new CubeRule(result);
		}

		/// <summary>
		/// Set cube rule with validation; throws validation exception on failed ruletext update.
		/// </summary>
		/// <param name="cubeName"></param>
		/// <param name="ruleText"></param>
		/// <returns></returns>
		public async Task<ResponseStatus> SetCubeRule(string cubeName, string ruleText)
		{
			if (!Connected)
			{
				return new ResponseStatus(false, "Server not connected.", "");
			}

			var cubePath = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')";

      JObject requestModel = new JObject
      {
        ["Rules"] = ruleText
      };

			var originalRule = "";

			// Attempt to get the original rule to keep a local copy before trying to perform the update
			try
			{
				originalRule = GetCubeRule(cubeName).RuleText;
			}
			catch
			{
				// We're just attempting to save a copy just in case, so swallow the exception and move on
			}

			var patchResponse  = await Connection.ExecutePatchCommandAsync(cubePath, new StringContent(requestModel.ToString(), Encoding.UTF8, "application/json"));

			// Mark as success or failure
			var result = patchResponse.IsSuccessStatusCode;

			// Read the server's response message for the rule validation
			var fileContent = await patchResponse.Content.ReadAsStringAsync();

			// return the response
			return new ResponseStatus(result, fileContent, originalRule);
		}
		
		/// <summary>
		/// Get the names of the views for a cube.
		/// </summary>
		/// <param name="cubeName">Name of the existing cube.</param>
		/// <param name="publicViews">Whether to access public or private views.</param>
		/// <returns>List of view names.</returns>
		public List<string> GetCubeViewList(string cubeName, bool publicViews = true)
		{
			if (!Connected)
			{
				_logger.LogError("ElneNia.TM1.REST.Server - Get cube view list failed because the server connection is no longer valid.");
				return new List<string>();
			}
			Stopwatch methodStopWatch = new Stopwatch();
			methodStopWatch.Start();
			_logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetCubeViewList");
			var query = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/{(publicViews ? "Views" : "PrivateViews") }/tm1.NativeView?$select=Name";
			var result = new List<string>();
			using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "ViewNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
				result = task.ParsedResponseValue;
			}
			methodStopWatch.Stop();
			_logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetCubeViewList in (ms): {methodStopWatch.ElapsedMilliseconds}");
			return result;
		}

    /// <summary>
    /// Get the names of the hierarchies of a dimension.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <returns>List of hierarchy names.</returns>
    public List<string> GetDimensionHierarchyList(string dimensionName)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get hierarchy list failed because the server connection is no longer valid.");
        return new List<string>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionHierarchyList");
      var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies?$select=Name";
      var result = new List<string>();
      using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "HierarchyNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionHierarchyList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// Get the names and aliases of the subsets of a dimension hierarchy.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <param name="hierarchyName">Name of the hierarchy (default hierarchy if not provided).</param>
    /// <param name="publicSubsets">Whether to access public or private subsets.</param>
    /// <returns>List of subset name and alias pairs.</returns>
    public List<Tuple<string, string>> GetDimensionSubsetList(string dimensionName, string hierarchyName = null, bool publicSubsets = true)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get subset list failed because the server connection is no longer valid.");
        return new List<Tuple<string, string>>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionSubsetList");
      var hierarchyUrl = string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
      var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/{hierarchyUrl}/{(publicSubsets ? "Subsets" : "PrivateSubsets")}?$select=Name,Alias";
      var result = new List<Tuple<string, string>>();
      using (var task = RESTFactory.RunSingleGetQuery<SubsetAndAliasListGetTask>(Connection, CancellationToken.None, "SubsetNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionSubsetList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// Get the names of the elements of a dimension hierarchy.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <param name="hierarchyName">Name of the hierarchy (default hierarchy if not provided).</param>
    /// <returns>List of element names.</returns>
    public List<string> GetDimensionElementList(string dimensionName, string hierarchyName = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get element list failed because the server connection is no longer valid.");
        return new List<string>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionElementList");
      var hierarchyUrl = string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
      var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/{hierarchyUrl}/Elements?$select=Name";
      var result = new List<string>();
      using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "ElementNameList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionElementList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// Get the elements of a dimension hierarchy.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <param name="hierarchyName">Name of the hierarchy (default hierarchy if not provided).</param>
    /// <returns>List of elements.</returns>
    public List<IElement> GetDimensionElements(string dimensionName, string hierarchyName = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get element list failed because the server connection is no longer valid.");
        return new List<IElement>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionElementList");
      var hierarchyUrl = string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
      var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/{hierarchyUrl}/Elements";
      var result = new List<IElement>();
      using (var task = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "ElementList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionElementList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// Get the elements of a dimension hierarchy including their components and weights.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <param name="hierarchyName">Name of the hierarchy (default hierarchy if not provided).</param>
    /// <returns>List of elements.</returns>
    public List<IElement> GetDimensionElementsWithComponents(string dimensionName, string hierarchyName = null)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get element list failed because the server connection is no longer valid.");
        return new List<IElement>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetDimensionElementList");
      var hierarchyUrl = string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
      var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/{hierarchyUrl}/Elements?$expand=Edges($select=ComponentName,Weight)";
      var result = new List<IElement>();
      using (var task = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "ElementList", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetDimensionElementList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

		/// <summary>
		/// Get a list of all the cube views on the cube to which this connection points.
		/// </summary>
		/// <param name="cubeName">Name of the existing cube.</param>
		/// <returns>List of view names.</returns>
		public List<IView> GetCubeViews(string cubeName)
		{
			if (!Connected)
			{
				throw new Exception($"Unable to retrieve views from {cubeName} because the server is disconnected.");
			}
			var expandClauseForViews = "$expand=Columns/Subset($select=Name,Expression;$expand=Hierarchy($select=Name)),Rows/Subset($select=Name,Expression;$expand=Hierarchy($select=Name)),Titles/Subset($select=Name,Expression;$expand=Hierarchy($select=Name))&$select=Name";
      // get the public views
			var publicViewsQuery = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/Views/tm1.NativeView?{expandClauseForViews}";

      var result = new List<IView>();
			using (var task = RESTFactory.RunSingleGetQuery<CubeViewsGetTask>(Connection, CancellationToken.None, "CubeViews", publicViewsQuery).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
				if (task.ParsedResponseValue != null)
					result = task.ParsedResponseValue;
			}

      // get the private views for the user
      var privateViewsQuery = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/PrivateViews/tm1.NativeView?{expandClauseForViews}";
      using (var task = RESTFactory.RunSingleGetQuery<CubeViewsGetTask>(Connection, CancellationToken.None, "PrivateCubeViews", privateViewsQuery).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        if (task?.ParsedResponseValue != null)
        {
          task.ParsedResponseValue.ForEach(x => x.IsPrivate = true);
          result.AddRange(task.ParsedResponseValue);
        }
      }

			return result;
		}

		/// <summary>
		/// Get cube view info.
		/// </summary>
		/// <param name="cubeName">Name of the cube</param>
		/// <param name="viewName">Name of the view</param>
		/// <returns>cube view data object</returns>
		/// <exception cref="Exception"></exception>
		public IView GetCubeView (string cubeName, string viewName)
		{
			if (!Connected)
			{
				throw new Exception($"Unable to retrieve view: {viewName} from {cubeName} because the server is disconnected.");
			}
      const string selectExpandClause = "$expand=Columns/Subset($select=Name,Expression;$expand=Hierarchy($select=Name)),Rows/Subset($select=Name,Expression;$expand=Hierarchy($select=Name)),Titles/Subset($select=Name,Expression;$expand=Hierarchy($select=Name))&$select=Name";
      // get the public view definition
      var query = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/Views('{RESTTools.EncodeEntityNameForUrlString(viewName)}')/tm1.NativeView?{selectExpandClause}";
			IView result;
			using (var task = RESTFactory.RunSingleGetQuery<CubeViewGetTask>(Connection, CancellationToken.None, "CubeView", query).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
      }
			if (result == null || string.IsNullOrEmpty(result.Name))
      { 
        // see if there is a private version for the user
        var privateViewDefinitionQuery = $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/PrivateViews('{RESTTools.EncodeEntityNameForUrlString(viewName)}')/tm1.NativeView?{selectExpandClause}";
        using (var task = RESTFactory.RunSingleGetQuery<CubeViewGetTask>(Connection, CancellationToken.None, "PrivateCubeView", privateViewDefinitionQuery).ConfigureAwait(false).GetAwaiter().GetResult())
        {
          RESTTools.CheckForAndThrowRestResponseException(task);
          result = task.ParsedResponseValue;
        }
      }

			return result;
		}

		/// <summary>
		/// Reset the connection (when configuration necessitates it)
		/// </summary>
		/// <param name="resetAuthentication">Reset the cached authentication info as well</param>
		void ResetConnection(bool resetAuthentication = false)
		{
			_connection?.Reset(resetAuthentication);
		}

		/// <summary>
		/// Reconnect the session to allow updating the session's context values (use sparingly as this will drop any unsaved, yet to be checked in, update functions).
		/// </summary>
		public void Reconnect()
		{
			Refresh();
			Connect(_cachedCredentialsForRelogin);
		}

  /// <summary>
  /// Refresh the session data from the server (use sparingly).
  ///</summary>
  public void Refresh()
    {
      Connection.Refresh();
      _activeSession = null;
      _odbcDataSources = null;
    }

    /// <summary>
    /// Update the session's header context parameters.
    /// </summary>
    /// <param name="newContext"></param>
    void UpdateSessionContext(string newContext)
    {
      _connection?.SetSessionContext(newContext);
      _activeSession = null;
    }

  /// <summary>
  /// Gets a subset element.
  /// </summary>
  /// <param name="query">String representation of the query to perform</param>
  /// <returns>The subset element retrieved</returns>
  IElement GetSubsetElementFromQuery(string query)
    {
      using (var task = RESTFactory.RunSingleGetQuery<GetSubsetElementGetTask>(Connection, CancellationToken.None, "GetSubsetElement", query).ConfigureAwait(false).GetAwaiter().GetResult())
      {
        RESTTools.CheckForAndThrowRestResponseException(task);
        return task.ParsedResponseValue;
      }
    }

    #region Server on server events

    /// <summary>Event raised when connected to server.</summary>
    public event EventHandler ConnectedToServer;

    /// <summary>
    /// On connected to server event handler.
    /// </summary>
    protected virtual void OnConnectedToServer()
    {
      ConnectedToServer?.Invoke(this, new ServerConnectionStatusChangedEventArgs() { UserConnected = true, Name = this.Name });
    }

    /// <summary>
    /// Event raised when disconnected from server.
    /// </summary>
    public event EventHandler DisconnectedFromServer;

    /// <summary>
    /// On disconnected from server event handler.
    /// </summary>
    protected virtual void OnDisconnectedFromServer()
    {
      DisconnectedFromServer?.Invoke(this, new ServerConnectionStatusChangedEventArgs() { UserConnected = true, Name = this.Name});
    }
    #endregion

    #region Additional methods at TM1 server level

    /// <summary>
    /// Gets all users, with config propteries: {Name, FriendlyName, Type, IsActive}
    /// </summary>
    /// <returns>List of all user objects</returns>
    public List<User> GetAllUsers()
    {
      List<User> result = new();
      lock (_lock)
      {
        using (var task = RESTFactory.RunSingleGetQuery<AllUsersGetTask>(Connection, CancellationToken.None, "AllUsers", "Users?$select=Name,FriendlyName,Type,IsActive").ConfigureAwait(false).GetAwaiter().GetResult())
        {
          RESTTools.CheckForAndThrowRestResponseException(task);
          result = task.ParsedResponseValue;
        }
      }
      return result;
    }

    /// <summary>
    /// Get the first axis (CHQ) of a query result from an MDX query/expression
    /// </summary>
    /// <param name="mdxSetExpression"></param>
    /// <param name="dimensionName"></param>
    /// <param name="hierarchyName"></param>
    /// <param name="expandAbove"></param>
    /// <returns>An axis object (if successful)</returns>
    public Axis GetAxisSetFromMdxQuery(string mdxSetExpression, string dimensionName = null, string hierarchyName = null, bool expandAbove = false)
		{
			if (!Connected)
			{
				_logger.LogError("ElneNia.TM1.REST.Server - Get cube dimension list failed because the server connection is no longer valid.");
				return null;
			}
			if (expandAbove && string.IsNullOrWhiteSpace(dimensionName))
      {
        throw new ArgumentException("Expand above requires a valid dimension name parameter.");
      }


			Stopwatch methodStopWatch = new Stopwatch();
			methodStopWatch.Start();
			_logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetCubeDimensionList");
			var setExpression = mdxSetExpression;
			string createdMdxSubset = null;
			string sourceHierarchyUrl = null;
			if (expandAbove)
			{
				if (Version.CompareTo(RESTConstants.ProductVersion_PA_2_0_0) < 0)
				{
					throw new NotSupportedException("Expand above cannot be enabled for MDX subsets in this version of Planning Analytics.");
				}
        sourceHierarchyUrl = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/" + (string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')");
				var createMdxSubsetPayload = $"{{\"Subset\":{{\"Expression\": \"{RESTTools.ToJsonString(mdxSetExpression, false)}\"" + (expandAbove ? ", \"ExpandAbove\":true" : "") + $" }} }}";
				using var createMdxSubsetResponse = ExecutePostCommandAsync($"{sourceHierarchyUrl}/tm1.CreateSessionSubset", new StringContent(createMdxSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
				var responseMessage = createMdxSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				if (!createMdxSubsetResponse.IsSuccessStatusCode)
				{
					throw new RESTResponseException($"Unable to create session subset in hierarchy [{dimensionName}].[{hierarchyName}]: {responseMessage}");
				}
				createdMdxSubset = (string)JObject.Parse(responseMessage)["Name"];
				setExpression = $"TM1SUBSETTOSET( [{dimensionName}].[{hierarchyName??dimensionName}], '{createdMdxSubset}')";
			}
			Axis result = null;
      var postSet = new RESTSetQueryRequestSettings()
      {
        SetExpression = setExpression,
        ServerVersion = this.Version,
        Endpoint = "ExecuteMDXSetExpression",
        AttributesListExpression = ""
      };
			using (var task = RESTFactory.RunSinglePostQuery<RESTSetQueryRequestSettings, AxisSetQueryPostTask>(Connection, CancellationToken.None, "GetAxisSetFromMdxQuery", null, postSet).ConfigureAwait(false).GetAwaiter().GetResult())
      {
				RESTTools.CheckForAndThrowRestResponseException(task);
        result = task.ParsedResponseValue;
			}

			if (!string.IsNullOrWhiteSpace(createdMdxSubset) && !string.IsNullOrWhiteSpace(sourceHierarchyUrl))
			{
				ExecuteDeleteCommand($"{sourceHierarchyUrl}/SessionSubsets('{createdMdxSubset}')");
			}
			methodStopWatch.Stop();
			_logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetCubeDimensionList in (ms): {methodStopWatch.ElapsedMilliseconds}");
			return result;
		}

		/// <summary>
		/// Get a list of a dimension's subsets.
		/// </summary>
		/// <param name="dimensionName">Name of the dimension.</param>
		/// <param name="hierarchyName">Name of the hierarchy to test. Defaults to the dimension (simple if null) if not provided.</param>
		/// <param name="subsetExpression"></param>
		/// <param name="selectedAlias"></param>
		/// <param name="expandAbove"></param>
		/// <returns>Collection of element names.</returns>
		public List<string> GetSubsetElementList(string dimensionName, string hierarchyName = null, string subsetExpression = null, string selectedAlias = null, bool expandAbove = false)
		{
			if (!Connected)
			{
				_logger.LogError("ElneNia.TM1.REST.Server - Get subset element list failed because the server connection is no longer valid.");
				return new List<string>();
			}
			Stopwatch methodStopWatch = new Stopwatch();
			methodStopWatch.Start();
			_logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetSubsetElementList");
			var sourceHierarchyUrl = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/" + (string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')");
			subsetExpression = string.IsNullOrWhiteSpace(subsetExpression) ? "TM1SubsetAll([" + dimensionName + "])" : subsetExpression;
			var result = new List<string>();
			// pre-2.0 didn't support ExpandAbove parameter for subset expressions; use a temporary private subset for legacy versions.
			if (Version.CompareTo(RESTConstants.ProductVersion_PA_2_0_0) < 0)
			{
				if (expandAbove)
				{
					throw new NotSupportedException("Expand above cannot be enabled for MDX subsets in this version of Planning Analytics.");
				}
				var guid = $"_{DateTime.Now.ToString("yyyyMMddHHmmssffff")}_RwTemp";
				var createMdxSubsetPayload = $"{{\"Name\": \"{guid}\", \"Expression\": \"{RESTTools.ToJsonString(subsetExpression, false)}\"" + " }";
				var createMdxSubsetResponse = ExecutePostCommandAsync($"{sourceHierarchyUrl}/PrivateSubsets", new StringContent(createMdxSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
				var responseMessage = createMdxSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				var createdMdxSubset = (string)JObject.Parse(responseMessage)["Name"];
				var mdxResultHierarchyUrl = $"{sourceHierarchyUrl}/PrivateSubsets('{createdMdxSubset}')";
				var mdxResultHierarchyElementsUrl = $"{mdxResultHierarchyUrl}/Elements";
				if (!string.IsNullOrWhiteSpace(selectedAlias))
				{
					// need another request to gather the associated alias, it does not come with this payload
					using (var task = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "SubsetElementsList", mdxResultHierarchyElementsUrl).ConfigureAwait(false).GetAwaiter().GetResult())
					{
						RESTTools.CheckForAndThrowRestResponseException(task);
						var elements = task.ParsedResponseValue;
						foreach (IElement elem in elements)
						{
							var selectedAliasValue = elem?.AttributeValues.FirstOrDefault(attr => attr.Key.TM1Equals(selectedAlias)).Value?.ToString();
							result.Add(string.IsNullOrWhiteSpace(selectedAliasValue) ? elem?.Name : selectedAliasValue);
						}
					}
				}
				else
				{
          using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "SubsetElementNameList", $"{mdxResultHierarchyElementsUrl}?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult())
					{
						RESTTools.CheckForAndThrowRestResponseException(task);
						result = task.ParsedResponseValue;
					}
				}
				ExecuteDeleteCommand($"{sourceHierarchyUrl}/PrivateSubsets('{createdMdxSubset}')");
			}
			else
			{
				var createMdxSubsetPayload = $"{{\"Subset\":{{\"Expression\": \"{RESTTools.ToJsonString(subsetExpression, false)}\"" + (expandAbove ? ", \"ExpandAbove\":true" : "") + (string.IsNullOrWhiteSpace(selectedAlias) ? "" : $", \"Alias\" : \"{RESTTools.ToJsonString(selectedAlias, false)}\"") + $" }} }}";
				var createMdxSubsetResponse = ExecutePostCommandAsync($"{sourceHierarchyUrl}/tm1.CreateSessionSubset", new StringContent(createMdxSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
				var responseMessage = createMdxSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				var createdMdxSubset = (string)JObject.Parse(responseMessage)["Name"];
				var mdxResultHierarchyUrl = $"{sourceHierarchyUrl}/SessionSubsets('{createdMdxSubset}')";
				var mdxResultHierarchyElementsUrl = $"{mdxResultHierarchyUrl}/Elements";
				if (!string.IsNullOrWhiteSpace(selectedAlias))
				{
					// need another request to gather the associated alias, it does not come with this payload
					using (var task = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "SubsetElementsList", mdxResultHierarchyElementsUrl).ConfigureAwait(false).GetAwaiter().GetResult())
					{
						RESTTools.CheckForAndThrowRestResponseException(task);
						var elements = task.ParsedResponseValue;
						foreach (IElement elem in elements)
						{
							var selectedAliasValue = elem?.AttributeValues.FirstOrDefault(attr => attr.Key.TM1Equals(selectedAlias)).Value?.ToString();
							result.Add(string.IsNullOrWhiteSpace(selectedAliasValue) ? elem?.Name : selectedAliasValue);
						}
					}
				}
				else
				{
					using (var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(Connection, CancellationToken.None, "SubsetElementNameList", $"{mdxResultHierarchyElementsUrl}?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult())
					{
						RESTTools.CheckForAndThrowRestResponseException(task);
						result = task.ParsedResponseValue;
					}
				}
				ExecuteDeleteCommand($"{sourceHierarchyUrl}/SessionSubsets('{createdMdxSubset}')");
			}
			methodStopWatch.Stop();
			_logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetSubsetElementList in (ms): {methodStopWatch.ElapsedMilliseconds}");
			return result;
		}

    /// <summary>
    /// Get the elements of a subset defined by an MDX expression.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension.</param>
    /// <param name="hierarchyName">Name of the hierarchy (default hierarchy if not provided).</param>
    /// <param name="subsetExpression">MDX subset expression (all elements if not provided).</param>
    /// <param name="expandAbove">Whether the subset expands above.</param>
    /// <returns>Collection of elements.</returns>
    public List<IElement> GetSubsetElements(string dimensionName, string hierarchyName = null, string subsetExpression = null, bool expandAbove = false)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get subset element list failed because the server connection is no longer valid.");
        return new List<IElement>();
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetSubsetElementList");
      var sourceHierarchyUrl = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/" + (string.IsNullOrWhiteSpace(hierarchyName) ? "DefaultHierarchy" : $"Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')");
      subsetExpression = string.IsNullOrWhiteSpace(subsetExpression) ? "TM1SubsetAll([" + dimensionName + "])" : subsetExpression;
      var result = new List<IElement>();
      if (Version.CompareTo(RESTConstants.ProductVersion_PA_2_0_0) < 0)
      {
        if (expandAbove)
        {
          throw new NotSupportedException("Expand above cannot be enabled for MDX subsets in this version of Planning Analytics.");
        }
        var guid = $"_{DateTime.Now.ToString("yyyyMMddHHmmssffff")}_RwTemp";
        var createMdxSubsetPayload = $"{{\"Name\": \"{guid}\", \"Expression\": \"{RESTTools.ToJsonString(subsetExpression, false)}\"" + " }";
        var createMdxSubsetResponse = ExecutePostCommandAsync($"{sourceHierarchyUrl}/PrivateSubsets", new StringContent(createMdxSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
        var responseMessage = createMdxSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        var createdMdxSubset = (string)JObject.Parse(responseMessage)["Name"];
        var taskResult = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "SubsetElements", $"{sourceHierarchyUrl}/PrivateSubsets('{createdMdxSubset}')/Elements").ConfigureAwait(false).GetAwaiter().GetResult();
        if ((taskResult?.ValidateTask() ?? false) && taskResult.ParsedResponseValue != null)
        {
          result = taskResult.ParsedResponseValue;
        }
        taskResult?.Dispose();
        ExecuteDeleteCommand($"{sourceHierarchyUrl}/PrivateSubsets('{createdMdxSubset}')");
      }
      else
      {
        var createMdxSubsetPayload = $"{{\"Subset\":{{\"Expression\": \"{RESTTools.ToJsonString(subsetExpression, false)}\"" + (expandAbove ? ", \"ExpandAbove\":true" : "") + $" }} }}";
        var createMdxSubsetResponse = ExecutePostCommandAsync($"{sourceHierarchyUrl}/tm1.CreateSessionSubset", new StringContent(createMdxSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult();
        var responseMessage = createMdxSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        var createdMdxSubset = (string)JObject.Parse(responseMessage)["Name"];
        var taskResult = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "SubsetElements", $"{sourceHierarchyUrl}/SessionSubsets('{createdMdxSubset}')/Elements").ConfigureAwait(false).GetAwaiter().GetResult();
        if ((taskResult?.ValidateTask() ?? false) && taskResult.ParsedResponseValue != null)
        {
          result = taskResult.ParsedResponseValue;
        }
        taskResult?.Dispose();
        ExecuteDeleteCommand($"{sourceHierarchyUrl}/SessionSubsets('{createdMdxSubset}')");
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetSubsetElementList in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

		/// <summary>
		/// Create a session subset.
		/// </summary>
		/// <param name="dimensionName"></param>
		/// <param name="hierarchyName"></param>
		/// <param name="subsetExpression"></param>
		/// <param name="selectedAlias"></param>
		/// <param name="expandAbove"></param>
		/// <returns></returns>
		public string CreateSessionSubset(string dimensionName, string hierarchyName, string subsetExpression = null, string selectedAlias = null, bool expandAbove = false)
		{
			if (!Connected)
			{
				_logger.LogError("ElneNia.TM1.REST.Server - Create session subset failed because the server connection is no longer valid.");
				throw new Exception($"Unable to create session subset in hierarchy [{dimensionName}].[{hierarchyName}] because the server is disconnected.");
			}
			Stopwatch methodStopWatch = new Stopwatch();
			methodStopWatch.Start();
			_logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.CreateSessionSubset");
			var url = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
			subsetExpression = string.IsNullOrWhiteSpace(subsetExpression) ? "TM1SubsetAll([" + dimensionName + "])" : subsetExpression;
			var createSubsetPayload = $"{{\"Subset\":{{\"Expression\": \"{RESTTools.ToJsonString(subsetExpression, false)}\"" + (expandAbove ? ", \"ExpandAbove\":true" : "") + (string.IsNullOrWhiteSpace(selectedAlias) ? "" : $", \"Alias\" : \"{RESTTools.ToJsonString(selectedAlias, false)}\"") + $" }} }}";
			string result;
			using (var createSubsetResponse = ExecutePostCommandAsync($"{url}/tm1.CreateSessionSubset", new StringContent(createSubsetPayload, Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult())
			{
				var responseMessage = createSubsetResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				if (!createSubsetResponse.IsSuccessStatusCode)
				{
					throw new RESTResponseException($"Unable to create session subset in hierarchy [{dimensionName}].[{hierarchyName}]: {responseMessage}");
				}
				result = (string)JObject.Parse(responseMessage)["Name"];
			}
			methodStopWatch.Stop();
			_logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.CreateSessionSubset in (ms): {methodStopWatch.ElapsedMilliseconds}");
			return result;
		}

    /// <summary>
    /// SessionSubsetExists
    /// </summary>
    /// <param name="dimensionName"></param>
    /// <param name="hierarchyName"></param>
    /// <param name="subsetId"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public bool SessionSubsetExists(string dimensionName, string hierarchyName, string subsetId)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Check if subset exists failed because the server connection is no longer valid.");
        throw new Exception($"Unable to check if session subset '{subsetId}' exists in hierarchy [{dimensionName}].[{hierarchyName}] because the server is disconnected.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      bool result = false;
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.SessionSubsetExists");
      var url = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')/SessionSubsets('{subsetId}')";
      var checkTask = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, CancellationToken.None, "DimensionSubsetExists", $"{url}?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult();
      if ((checkTask?.ValidateTask() ?? false) && checkTask.ResponseParseException == null)
      {
        result = (checkTask.ParsedResponseValue != null);
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.SessionSubsetExists in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// GetSessionSubsetElements
    /// </summary>
    /// <param name="dimensionName"></param>
    /// <param name="hierarchyName"></param>
    /// <param name="subsetId"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public List<IElement> GetSessionSubsetElements(string dimensionName, string hierarchyName, string subsetId)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Get session subset elements failed because the server connection is no longer valid.");
        throw new Exception($"Unable to get session subset '{subsetId}' elements in hierarchy [{dimensionName}].[{hierarchyName}] because the server is disconnected.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      List<IElement> result = new List<IElement>();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.GetSessionSubsetElements");
      var url = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')/SessionSubsets('{subsetId}')";
      var query = $"{url}/Elements";
      var taskResult = RESTFactory.RunSingleGetQuery<HierarchyElementsGetTask>(Connection, CancellationToken.None, "SessionSubsetElements", query).ConfigureAwait(false).GetAwaiter().GetResult();
      if (taskResult?.ValidateTask() ?? false)
      {
        if (taskResult.ParsedResponseValue != null)
        {
          result = taskResult.ParsedResponseValue;
        }
      }
      taskResult?.Dispose();
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.GetSessionSubsetElements in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return result;
    }

    /// <summary>
    /// DestroySessionSubset
    /// </summary>
    /// <param name="dimensionName"></param>
    /// <param name="hierarchyName"></param>
    /// <param name="subsetId"></param>
    /// <exception cref="Exception"></exception>
    public void DestroySessionSubset(string dimensionName, string hierarchyName, string subsetId)
    {
      if (!Connected)
      {
        _logger.LogError("ElneNia.TM1.REST.Server - Destroy session subset failed because the server connection is no longer valid.");
        throw new Exception($"Unable to destroy session subset '{subsetId}' in hierarchy [{dimensionName}].[{hierarchyName}] because the server is disconnected.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug("ElneNia.TM1.REST.Server - Starting Server.DestroySessionSubset");
      var url = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')";
      ExecuteDeleteCommand($"{url}/SessionSubsets('{subsetId}')");
      methodStopWatch.Stop();
      _logger.LogDebug($"ElneNia.TM1.REST.Server - " + $"Finished Server.DestroySessionSubset in (ms): {methodStopWatch.ElapsedMilliseconds}");
    }
    #endregion Additional methods at TM1 server level

    #region Applications APIs
    /// <summary>
    /// Get a list of application folders at the specified location.
    /// </summary>
    /// <param name="path">Path of desired item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>List of found application objects.</returns>
    public async Task<List<ApplicationFolder>> GetApplicationFolders(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationFolders");
      var results = await GetApplicationFolderItems(path, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationFolders in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return results.Select(f => new ApplicationFolder(path, f)).ToList();
    }

    /// <summary>
    /// Get an application folder at the specified location.
    /// </summary>
    /// <param name="path">Path of folder ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Application folder response.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationFolder> GetApplicationFolder(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      var opName = $"Get {(isPrivate ? "private" : "public")} application folder '{path}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationFolder");
      AppEntryDto folderDTO;
      try
      {
        folderDTO = await GetAppFolderItem(path, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      if (folderDTO == null)
      {
        throw new Exception($"{opName} failed: no valid folder found at this location.");
      }
      return new ApplicationFolder(GetParentPathFromFullAppEntryPath(path), folderDTO);
    }

    /// <summary>
    /// Add an application folder at the specified location.
    /// </summary>
    /// <param name="name">The name of folder to create.</param>
    /// <param name="parentPath">The path of the parent folder under which to create the new folder ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Created application folder response.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationFolder> AddApplicationFolder(string name, string parentPath = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.AddApplicationFolder");
      var response = await AddApplicationFolderItem(name, parentPath, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.AddApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationFolder(parentPath, response);
    }

    /// <summary>
    /// Delete an application folder at the specified location.
    /// </summary>
    /// <param name="path">The path of folder to delete ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to delete private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The async task.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    public async Task DeleteApplicationFolder(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.DeleteApplicationFolder");
      await DeleteApplicationFolderItem(path, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.DeleteApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Rename an application folder.
    /// </summary>
    /// <param name="path">Path of folder to rename ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newName">The replacement name for the folder (excluding path information).</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The updated folder object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationFolder> RenameApplicationFolder(string path, string newName, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.RenameApplicationFolder");
      var response = await RenameApplicationFolderItem(path, newName, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      var newParentPath = GetParentPathFromFullAppEntryPath(path);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.RenameApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationFolder(newParentPath, response);
    }

    /// <summary>
    /// Copy an application folder (optionally renaming it).
    /// </summary>
    /// <param name="folderPath">Path of folder to copy ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the copy of the folder should be placed (or empty string for content root).</param>
    /// <param name="newName">Optional new name for the folder (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The copied folder object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied or the minimum destination parameters are not fulfilled.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationFolder> CopyApplicationFolder(string folderPath, string newParentPath = null, string newName = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.CopyApplicationFolder");
      var response = await CopyApplicationFolderItem(folderPath, newParentPath, newName, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.CopyApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationFolder(newParentPath, response);
    }

    /// <summary>
    /// Move an application folder (optionally renaming it).
    /// </summary>
    /// <param name="folderPath">Path of folder to move ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the folder should be moved.</param>
    /// <param name="newName">Optional new name for the folder (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The moved folder object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationFolder> MoveApplicationFolder(string folderPath, string newParentPath, string newName = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.MoveApplicationFolder");
      var response = await MoveApplicationFolderItem(folderPath, newParentPath, newName, ApplicationItemTypeEnum.Folder, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.MoveApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationFolder(newParentPath, response);
    }

    /// <summary>
    /// Get a list of application document references at the specified location.
    /// </summary>
    /// <param name="path">Path of desired item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>List of found application objects.</returns>
    public async Task<List<ApplicationDocumentReference>> GetApplicationDocumentReferences(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationDocumentReferences");
      var results = await GetApplicationFolderItems(path, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationDocumentReferences in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return results.Select(d => new ApplicationDocumentReference(path, d)).ToList();
    }

    /// <summary>
    /// Get a list of application documents at the specified location.
    /// </summary>
    /// <param name="path">Path of desired item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>List of found application objects.</returns>
    public async Task<List<ApplicationDocument>> GetApplicationDocuments(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationDocuments");
      var results = await GetApplicationFolderDocuments(path, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationDocuments in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return results.Select(d => new ApplicationDocument(path, d)).ToList();
    }

    /// <summary>
    /// Get an application document at the specified location.
    /// </summary>
    /// <param name="path">Path of document ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Application document response.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationDocument> GetApplicationDocument(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      var opName = $"Get {(isPrivate ? "private" : "public")} application document '{path}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationDocument");
      var query = GetContentQueryFromPath(path);
      var doctorQuery = (query.EndsWith("/") ? query.Remove(query.Length - 1) : query) + "?$select=ID,Name&$expand=Document($select=ID,Name,Size,LastUpdated,Content)";
      AppDocumentDto documentDto;
      try
      {
        using (var getDoctorTask = await RESTFactory.RunSingleGetQuery<ApplicationDocumentGetTask>(_connection, cancel, "ApplicationDocumentGet", doctorQuery).ConfigureAwait(false))
        {
          if (getDoctorTask.ResponseParseException != null)
          {
            throw getDoctorTask.ResponseParseException;
          }
          else if (getDoctorTask.ResponseErrorMessage != null)
          {
            throw new RESTResponseException(getDoctorTask.ResponseErrorMessage.ErrorCode + ": " + getDoctorTask.ResponseErrorMessage.ErrorMessage);
          }
          documentDto = getDoctorTask.ParsedResponseValue;
        }
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationDocument in (ms): {methodStopWatch.ElapsedMilliseconds}");
      if (documentDto == null)
      {
        throw new Exception($"{opName} failed: no valid document found at this location.");
      }
      return new ApplicationDocument(GetParentPathFromFullAppEntryPath(path), documentDto);
    }

    /// <summary>
    /// Get an application document contents stream at the specified path.
    /// </summary>
    /// <param name="path">Path of document ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to retrieve private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Application document contents stream.</returns>
    /// <remarks>The caller is responsible for disposing the returned stream.</remarks>
    public async Task<Stream> GetApplicationDocumentContent(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      var opName = $"Get {(isPrivate ? "private" : "public")} application document '{path}' file content";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (!await AppFolderItemExists(path, "#ibm.tm1.api.v1.DocumentReference", cancel))
      {
        throw new ArgumentException(opName + " failed: could not find document.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.GetApplicationDocumentContent");
      var url = $"{GetContentQueryFromPath(path)}Document/Content";
      Stream contentStream;
      try
      {
        var documentResponse = await RESTTools.ExecuteGetQuery(_connection.GetHttpClient(), url, cancel);
        if (!documentResponse.IsSuccessStatusCode)
        {
          var content = await documentResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
          var error = content != null ? RESTTools.ToErrorMessage(content) : null;
          if (error != null)
          {
            throw new RESTResponseException(error.ErrorCode + ": " + error.ErrorMessage);
          }
          throw new RESTResponseException("Invalid document contents response.");
        }
        contentStream = (await documentResponse.Content.ReadAsStreamAsync());
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.GetApplicationDocumentContent in (ms): {methodStopWatch.ElapsedMilliseconds}");
      if (contentStream == null)
      {
        throw new Exception($"{opName} failed: document contents found at this location.");
      }
      return contentStream;
    }

    /// <summary>
    /// Set an application document contents within the specified location, replacing any existing file contents.
    /// </summary>
    /// <param name="path">Path of document ('/'-delimited with root containing only an empty string).</param>
    /// <param name="content">Content stream. The caller is responsible for closing/disposing this stream when ready.</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Task to complete.</returns>
    public async Task SetApplicationDocumentContent(string path, Stream content, bool isPrivate = false, CancellationToken cancel = default)
    {
      var opName = $"Set {(isPrivate ? "private" : "public")} application document '{path}' file content";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (!await AppFolderItemExists(path, "#ibm.tm1.api.v1.DocumentReference", cancel))
      {
        throw new ArgumentException(opName + " failed: could not find document.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.SetApplicationDocumentContent");
      var url = $"{GetContentQueryFromPath(path)}Document/Content";
      try
      {
        content.Seek(0, SeekOrigin.Begin);
      }
      catch (Exception)
      {
      }
      try
      {
        var streamContent = new StreamContent(content);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var documentResponse = await RESTTools.ExecutePatchQuery(_connection.GetHttpClient(), url, streamContent, cancel);
        if (!documentResponse.IsSuccessStatusCode)
        {
          var responseContent = await documentResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
          var error = responseContent != null ? RESTTools.ToErrorMessage(responseContent) : null;
          if (error != null)
          {
            throw new RESTResponseException(error.ErrorCode + ": " + error.ErrorMessage);
          }
          throw new RESTResponseException("Invalid set document contents response.");
        }
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.SetApplicationDocumentContent in (ms): {methodStopWatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Add an application document at the specified location.
    /// </summary>
    /// <param name="name">The name of document reference to create.</param>
    /// <param name="parentPath">The path of the parent folder under which to create the new document reference ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Created application document reference response.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationDocumentReference> AddApplicationDocument(string name, string parentPath = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.AddApplicationDocument");
      var response = await AddApplicationFolderItem(name, parentPath, ApplicationItemTypeEnum.Document, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.AddApplicationDocument in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationDocumentReference(parentPath, response);
    }

    /// <summary>
    /// Delete an application document at the specified location.
    /// </summary>
    /// <param name="path">The path of document to delete ('/'-delimited with root containing only an empty string).</param>
    /// <param name="isPrivate">Value indicating whether to delete private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The async task.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    public async Task DeleteApplicationDocument(string path, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.DeleteApplicationFolder");
      await DeleteApplicationFolderItem(path, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.DeleteApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Rename an application document.
    /// </summary>
    /// <param name="path">Path of document reference to rename ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newName">The replacement name for the document reference (excluding path information).</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The updated document reference object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationDocumentReference> RenameApplicationDocument(string path, string newName, bool isPrivate = false, CancellationToken cancel = default)
    {
      string opname = $"Rename {(isPrivate ? "private" : "public")} application document at '{path}' to '{newName}'";
      ApplicationItemPreflightValidation(opname, isPrivate);
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.RenameApplicationDocument");
      var response = await RenameApplicationFolderItem(path, newName, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      var newParentPath = GetParentPathFromFullAppEntryPath(path);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.RenameApplicationDocument in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationDocumentReference(newParentPath, response);
    }

    /// <summary>
    /// Copy an application document (optionally renaming it).
    /// </summary>
    /// <param name="documentPath">Path of document reference to copy ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the copy of the document reference should be placed (or empty string for content root).</param>
    /// <param name="newName">Optional new name for the document reference (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The copied document reference object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied or the minimum destination parameters are not fulfilled.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationDocumentReference> CopyApplicationDocument(string documentPath, string newParentPath = null, string newName = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.RenameApplicationDocument");
      var response = await CopyApplicationFolderItem(documentPath, newParentPath, newName, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.CopyApplicationDocument in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationDocumentReference(newParentPath, response);
    }

    /// <summary>
    /// Move an application document (optionally renaming it).
    /// </summary>
    /// <param name="documentPath">Path of document reference to move ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the document reference should be moved.</param>
    /// <param name="newName">Optional new name for the document reference (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The moved folder object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    public async Task<ApplicationDocumentReference> MoveApplicationDocument(string documentPath, string newParentPath, string newName = null, bool isPrivate = false, CancellationToken cancel = default)
    {
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.MoveApplicationFolder");
      var response = await MoveApplicationFolderItem(documentPath, newParentPath, newName, ApplicationItemTypeEnum.DocumentReference, isPrivate, cancel);
      methodStopWatch.Stop();
      _logger.LogDebug($"Finished Server.MoveApplicationFolder in (ms): {methodStopWatch.ElapsedMilliseconds}");
      return new ApplicationDocumentReference(newParentPath, response);
    }
    #endregion Applications APIs

    #region Applications Core Methods

    /// <summary>
    /// Application item preflight verification to temporarily block unsupport operations.
    /// </summary>
    /// <param name="callingMethodDescription">Description of the calling operation.</param>
    /// <param name="isPrivate">Value indicating whether to include private application objects (Note: not currently supported; reserved.)</param>
    /// <exception cref="NotSupportedException">Occurs when isPrivate is true.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private void ApplicationItemPreflightValidation(string callingMethodDescription, bool isPrivate = false)
    {
      if (isPrivate)
      {
        NotSupportedException ex1 = new NotSupportedException($"{callingMethodDescription} failed because private application objects are not currently supported for this method.");
        _logger.LogError(ex1, ex1.Message);
        throw ex1;
      }
      if (!Connected)
      {
        RESTNotLoggedInException ex2 = new RESTNotLoggedInException($"{callingMethodDescription} failed because the server connection is no longer valid.");
        _logger.LogError(ex2, ex2.Message);
        throw ex2;
      }
    }

    /// <summary>
    /// Get the parent path of an application item path.
    /// </summary>
    /// <param name="path">Path of the item ('/'-delimited with root containing only an empty string).</param>
    /// <returns>Parent path of the item (e.g. 'path/to').</returns>
    private string GetParentPathFromFullAppEntryPath(string path)
    {
      var components = string.IsNullOrWhiteSpace(path) ? new List<string>() : path.Replace("\\", "/").Split('/').Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
      if (components.Count > 0)
      {
        components.RemoveAt(components.Count - 1);
      }
      return string.Join("/", components);
    }

    /// <summary>
    /// Build OData content query string from a given application object path.
    /// </summary>
    /// <param name="path">Path of item being referenced ('/'-delimited with root containing only an empty string).</param>
    /// <returns>Content query string (i.e. "Contents(...)/Contents(...)").</returns>
    private string GetContentQueryFromPath(string path)
    {
      var components = (string.IsNullOrWhiteSpace(path) ? new List<string>() : path.Replace("\\", "/").Split('/').Select(x => RESTTools.EncodeEntityNameForUrlString(x)).ToList()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => $"Contents('{c}')").ToList();
      return string.Join("/", components) + ((components.Count > 0) ? "/" : "");
    }

    /// <summary>
    /// Convert an enumerated application item type to the OData item type string.
    /// </summary>
    /// <param name="itemType">Application item type.</param>
    /// <returns>OData item type or empty string if not a valid object.</returns>
    private string GetODataApplicationItemType(ApplicationItemTypeEnum itemType)
    {
      return (itemType == ApplicationItemTypeEnum.Folder) ? "ibm.tm1.api.v1.Folder" : (itemType == ApplicationItemTypeEnum.DocumentReference) ? "ibm.tm1.api.v1.DocumentReference" : (itemType == ApplicationItemTypeEnum.Document) ? "ibm.tm1.api.v1.Document" : "";
    }

    /// <summary>
    /// Convert an enumerated application item type to the label string.
    /// </summary>
    /// <param name="itemType">Application item type.</param>
    /// <returns>Application item label.</returns>
    private string GetApplicationItemLabel(ApplicationItemTypeEnum itemType)
    {
      return (itemType == ApplicationItemTypeEnum.Folder) ? "folder" : (itemType == ApplicationItemTypeEnum.DocumentReference || itemType == ApplicationItemTypeEnum.Document) ? "document" : "";
    }

    /// <summary>
    /// Core method to collect items at the specified location.
    /// </summary>
    /// <param name="path">Path of desired item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="itemType">Type of application item to retrieve.</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>List of found application objects.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<List<AppEntryDto>> GetApplicationFolderItems(string path, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Get {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} names in '{path}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      var query = $"{GetContentQueryFromPath(path)}Contents?$filter=isof({GetODataApplicationItemType(itemType)})";
      if (itemType == ApplicationItemTypeEnum.Folder)
      {
        query += "&$expand=ibm.tm1.api.v1.Folder/Contents/$count($filter=isof(ibm.tm1.api.v1.Folder))";
      }
      List<AppEntryDto> resultItems;
      try
      {
        resultItems = await GetApplicationFolderContent(query, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      return resultItems;
    }

    /// <summary>
    /// Core method to collect documents at the specified location.
    /// </summary>
    /// <param name="path">Path of desired item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="itemType">Type of application item to retrieve.</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>List of found application objects.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<List<AppDocumentDto>> GetApplicationFolderDocuments(string path, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Get {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} documents in '{path}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      var query = $"{GetContentQueryFromPath(path)}Contents?$filter=isof({GetODataApplicationItemType(itemType)})&$expand={GetODataApplicationItemType(itemType)}/Document&$select=*";
      List<AppDocumentDto> resultItems;
      try
      {
        resultItems = await GetApplicationFolderDocumentContent(query, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      return resultItems;
    }

    /// <summary>
    /// Core method to add a new application item.
    /// </summary>
    /// <param name="name">The name of item to create.</param>
    /// <param name="parentPath">The path of the parent folder under which to create the new item ('/'-delimited with root containing only an empty string).</param>
    /// <param name="itemType">The type of the application object to create.</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>Created application object response.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications or to add at the root.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    private async Task<AppEntryDto> AddApplicationFolderItem(string name, string parentPath, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Add {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} '{name}' to '{parentPath}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (string.IsNullOrWhiteSpace(parentPath))
      {
        throw new NotSupportedException($"{opName} failed because content can not be added at the root.");
      }
      var query = $"{GetContentQueryFromPath(parentPath)}Contents";
      AppEntryDto response;
      try
      {
        response = await AddApplicationFolderContent(query, name, "#" + GetODataApplicationItemType(itemType), cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      if (response == null)
      {
        throw new Exception($"{opName} failed: no response returned.");
      }
      return response;
    }

    /// <summary>
    /// Core method to delete an application item.
    /// </summary>
    /// <param name="path">The path of item to delete ('/'-delimited with root containing only an empty string).</param>
    /// <param name="itemType">The type of the application object to delete.</param>
    /// <param name="isPrivate">Value indicating whether to delete private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The async task.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    private async Task DeleteApplicationFolderItem(string path, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Delete {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} '{path}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      try
      {
        await DeleteApplicationFolderContent(path, "#" + GetODataApplicationItemType(itemType), cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
    }

  /// <summary>
  /// Core method to rename an application item.
  /// </summary>
  /// <param name="itemPath">Path of item being renamed ('/'-delimited with root containing only an empty string).</param>
  /// <param name="newName">The replacement name for the item (excluding path information).</param>
  /// <param name="itemType">The type of the application object to rename.</param>
  /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
  /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
  /// <returns>The renamed item.</returns>
  /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
  /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
  /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
  /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
  private async Task<AppEntryDto> RenameApplicationFolderItem(string itemPath, string newName, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Rename {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} at '{itemPath}' to '{newName}'";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (string.IsNullOrEmpty(newName))
      {
        throw new ArgumentException($"A new {GetApplicationItemLabel(itemType)} name must be specified.");
      }
      var newParentPath = GetParentPathFromFullAppEntryPath(itemPath);
      AppEntryDto response;
      try
      {
        response = await CopyOrMoveApplicationFolderContent("#" + GetODataApplicationItemType(itemType), "tm1.Move", itemPath, newParentPath, newName, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      if (response == null)
      {
        throw new Exception($"{opName} failed: no response returned.");
      }
      return response;
    }

    /// <summary>
    /// Core method to copy (optionally renaming) an application item.
    /// </summary>
    /// <param name="itemPath">Path of item to copy ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the copy of the item should be placed (or empty string for content root).</param>
    /// <param name="newName">Optional new name for the folder (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="itemType">The type of the application object to copy.</param>
    /// <param name="isPrivate">Value indicating whether to read/write private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The copied item object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied or the minimum destination parameters are not fulfilled.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    private async Task<AppEntryDto> CopyApplicationFolderItem(string itemPath, string newParentPath, string newName, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Copy {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} at '{itemPath}' to '{newParentPath}' with {(string.IsNullOrWhiteSpace(newName) ? "existing" : " new name '" + newName + "'")}";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (string.IsNullOrWhiteSpace(newParentPath) && string.IsNullOrWhiteSpace(newName))
      {
        throw new ArgumentException($"A destination path or new {GetApplicationItemLabel(itemType)} name must be specified at minimum.");
      }
      Stopwatch methodStopWatch = new Stopwatch();
      methodStopWatch.Start();
      _logger.LogDebug($"Starting Server.CopyApplicationDocument");
      AppEntryDto response;
      try
      {
        response = await CopyOrMoveApplicationFolderContent("#" + GetODataApplicationItemType(itemType), "tm1.Copy", itemPath, newParentPath, newName, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      if (response == null)
      {
        throw new Exception($"{opName} failed: no response returned.");
      }
      return response;
    }

    /// <summary>
    /// Core method to move (optionally renaming) an application item.
    /// </summary>
    /// <param name="itemPath">Path of item to move ('/'-delimited with root containing only an empty string).</param>
    /// <param name="newParentPath">Path where the item should be moved.</param>
    /// <param name="newName">Optional new name for the item (if not provided or <see langword="null"/> the original name is used).</param>
    /// <param name="itemType">The type of the application object to move.</param>
    /// <param name="isPrivate">Value indicating whether to return private application objects (Note: not currently supported; reserved.)</param>
    /// <param name="cancel">A cancellation token to support cancelling the rest call.</param>
    /// <returns>The moved item object.</returns>
    /// <exception cref="NotSupportedException">Occurs when attempting to access private applications (not currently supported).</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    /// <exception cref="ArgumentException">Occurs when an invalid path is supplied.</exception>
    /// <exception cref="RESTResponseException">Occurs when the rest response is invalid or contains unexpected data.</exception>
    private async Task<AppEntryDto> MoveApplicationFolderItem(string itemPath, string newParentPath, string newName, ApplicationItemTypeEnum itemType, bool isPrivate, CancellationToken cancel)
    {
      var opName = $"Move {(isPrivate ? "private" : "public")} application {GetApplicationItemLabel(itemType)} at '{itemPath}' to '{newParentPath}' with {(string.IsNullOrWhiteSpace(newName) ? "existing" : " new name '" + newName + "'")}";
      ApplicationItemPreflightValidation(opName, isPrivate);
      if (string.IsNullOrWhiteSpace(newParentPath))
      {
        throw new ArgumentException($"A destination path must be specified at minimum.");
      }
      AppEntryDto response;
      try
      {
        response = await CopyOrMoveApplicationFolderContent("#" + GetODataApplicationItemType(itemType), "tm1.Move", itemPath, newParentPath, newName, cancel);
      }
      catch (Exception x)
      {
        _logger.LogError(x, $"{opName}: exception encountered.");
        throw;
      }
      if (response == null)
      {
        throw new Exception($"{opName} failed: no response returned.");
      }
      return response;
    }

    /// <summary>
    /// Retrieves a list of entrys from the application folder object.
    /// </summary>
    /// <param name="query">App folder object query</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>Application folder entry list.</returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<List<AppEntryDto>> GetApplicationFolderContent(string query, CancellationToken cancel)
    {
      using (var getAppContentTask = await RESTFactory.RunSingleGetQuery<ApplicationEntryContentGetTask>(_connection, cancel: cancel, "ApplicationContentGet", query).ConfigureAwait(false))
      {
        if (getAppContentTask.ResponseParseException != null)
        {
          throw getAppContentTask.ResponseParseException;
        }
        if (getAppContentTask.ResponseErrorMessage != null)
        {
          throw new RESTResponseException(getAppContentTask.ResponseErrorMessage.ErrorCode + ": " + getAppContentTask.ResponseErrorMessage.ErrorMessage);
        }
        return getAppContentTask.ParsedResponseValue?.Contents?.ToList() ?? new List<AppEntryDto>();
      }
    }

    /// <summary>
    /// Retrieves a list of entries with document content from the application folder object.
    /// </summary>
    /// <param name="query">App folder object query</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>Application folder entry list.</returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<List<AppDocumentDto>> GetApplicationFolderDocumentContent(string query, CancellationToken cancel)
    {
      using (var getAppContentTask = await RESTFactory.RunSingleGetQuery<ApplicationDocumentContentGetTask>(_connection, cancel: cancel, "ApplicationContentGet", query).ConfigureAwait(false))
      {
        if (getAppContentTask.ResponseParseException != null)
        {
          throw getAppContentTask.ResponseParseException;
        }
        if (getAppContentTask.ResponseErrorMessage != null)
        {
          throw new RESTResponseException(getAppContentTask.ResponseErrorMessage.ErrorCode + ": " + getAppContentTask.ResponseErrorMessage.ErrorMessage);
        }
        return getAppContentTask.ParsedResponseValue?.Contents?.ToList() ?? new List<AppDocumentDto>();
      }
    }

    /// <summary>
    /// Add a new application object.
    /// </summary>
    /// <param name="query">App folder object query.</param>
    /// <param name="name">New object name.</param>
    /// <param name="type">New object type (Folder, DocRef, Document).</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>Created application folder entry.</returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<AppEntryDto> AddApplicationFolderContent(string query, string name, string type, CancellationToken cancel = default)
    {
      var requestModel = new AppEntryRequestDto()
      {
        ID = name,
        Name = name,
        ODataType = type
      };
      using (var task = await RESTFactory.RunSinglePostQuery<AppEntryRequestDto, ApplicationContentAddPostTask>(Connection, cancel, "ApplicationContentAdd", query, requestModel).ConfigureAwait(false))
      {
        {
          if (task.RequestParseException != null)
          {
            throw task.RequestParseException;
          }

          if (task.ResponseParseException != null)
          {
            throw task.ResponseParseException;
          }

          if (task.ResponseErrorMessage != null)
          {
            throw new RESTResponseException(task.ResponseErrorMessage.ErrorCode + ": " + task.ResponseErrorMessage.ErrorMessage);
          }
          return task.ParsedResponseValue;
        }
      }
    }

    /// <summary>
    /// Copy or move an application object.
    /// </summary>
    /// <param name="type">The expected application folder item type.</param>
    /// <param name="action">The copy or move action to perform.</param>
    /// <param name="fullPath">Path of the item to copy or move.</param>
    /// <param name="newParentFolder">Path of the destination folder.</param>
    /// <param name="newName">Optional new name for the item.</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>The copied or moved application folder entry.</returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<AppEntryDto> CopyOrMoveApplicationFolderContent(string type, string action, string fullPath, string newParentFolder = null, string newName = null, CancellationToken cancel = default)
    {
      if (!await AppFolderItemExists(fullPath, type, cancel))
      {
        throw new ArgumentException($"The specified application item could not be found.");
      }
      var requestModel = new EntryCopyMoveDto()
      {
        Name = newName,
        Target = !string.IsNullOrWhiteSpace(newParentFolder) ? GetContentQueryFromPath(newParentFolder) : null
      };
      requestModel.Target = (requestModel.Target?.Length > 1)? requestModel.Target.Remove(requestModel.Target.Length - 1) : requestModel.Target;
      var query = $"{GetContentQueryFromPath(fullPath)}{action}";
      using (var task = await RESTFactory.RunSinglePostQuery<EntryCopyMoveDto, ApplicationContentCopyMovePostTask>(Connection, cancel, "ApplicationContentMoveOrCopy", query, requestModel).ConfigureAwait(false))
      {
        {
          if (task.RequestParseException != null)
          {
            throw task.RequestParseException;
          }

          if (task.ResponseParseException != null)
          {
            throw task.ResponseParseException;
          }

          if (task.ResponseErrorMessage != null)
          {
            throw new RESTResponseException(task.ResponseErrorMessage.ErrorCode + ": " + task.ResponseErrorMessage.ErrorMessage);
          }

          return task.ParsedResponseValue;
        }
      }
    }

    /// <summary>
    /// Determine if an application folder item exists at the specified path.
    /// </summary>
    /// <param name="path">The path to test.</param>
    /// <param name="type">The expected application folder item type (folder, documentrefernce, etc).</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>Value indicating whether or not the item exists at the location.</returns>
    private async Task<bool> AppFolderItemExists(string path, string type, CancellationToken cancel = default)
    {
      try
      {
        return string.Equals((await GetAppFolderItem(path, cancel)).ODataType, type, StringComparison.InvariantCultureIgnoreCase);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Get an app folder item.
    /// </summary>
    /// <param name="path">App item path.</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns>Item.</returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task<AppEntryDto> GetAppFolderItem(string path, CancellationToken cancel = default)
    {
      var query = GetContentQueryFromPath(path) ?? "";
      query = (query.Length > 1) ? query.Remove(query.Length - 1) : query;
      using (var task = await RESTFactory.RunSingleGetQuery<ApplicationFolderItemGetTask>(_connection, cancel: cancel, "ApplicationFolderItemGet", query).ConfigureAwait(false))
      {
        if (task.ResponseParseException != null)
        {
          throw task.ResponseParseException;
        }
        if (task.ResponseErrorMessage != null)
        {
          throw new RESTResponseException(task.ResponseErrorMessage.ErrorCode + ": " + task.ResponseErrorMessage.ErrorMessage);
        }
        return task.ParsedResponseValue;
      }
    }

    /// <summary>
    /// Delete an application folder item at the specified path.
    /// </summary>
    /// <param name="path">The path of the item to delete.</param>
    /// <param name="type">The expected application folder item type (folder, documentrefernce, etc).</param>
    /// <param name="cancel">Cancellation token.</param>
    /// <returns></returns>
    /// <exception cref="RESTResponseException">Occurs when the http response does not indicate success.</exception>
    /// <exception cref="RESTException">Occurs when the request could not be validated.</exception>
    /// <exception cref="RESTNotLoggedInException">Occurs when the rest connection is no longer valid.</exception>
    private async Task DeleteApplicationFolderContent(string path, string type, CancellationToken cancel = default)
    {
      if (!await AppFolderItemExists(path, type, cancel))
      {
        throw new ArgumentException($"The specified application item could not be found.");
      }
      var query = GetContentQueryFromPath(path) ?? "";
      query = (query.Length > 1)?query.Remove(query.Length - 1):query;
      using (ObjectDeleteTask perspectivesAppTask = await RESTFactory.RunSingleDeleteQuery<ObjectDeleteTask>(_connection, CancellationToken.None, "ElementDelete", query).ConfigureAwait(false))
      {
        {
          RESTTools.CheckForAndThrowRestResponseException(perspectivesAppTask);
        }
      }
    }
 
    #endregion Applications Core Methods

    #region Data Methods

    /// <summary>
    /// Gets an instance of an element in the provided subset by element name.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension containing the to fetch element</param>
    /// <param name="subsetName">The name of the subset containing the element to fetch</param>
    /// <param name="elementName">The name of the element to fetch within the provided subset</param>
    /// <param name="getAttributes">If set to <see langword="true"/> (the default value), the request will return the Attributes member on the returned object</param>
    /// <param name="prioritizePrivate">Whether to prioritize private subsets, else Public</param>
    /// <returns>The element retrieved for the subset, else throws an exception</returns>
    public IElement GetSubsetElementByElementName(string dimensionName, string subsetName, string elementName, bool getAttributes = true, bool prioritizePrivate = true)
    {
      var normalizedSubsetName = (subsetName == null ? "" : StringHelperFunctions.StripSpacesFromString(subsetName).ToLowerInvariant());
      string query;
      string expandClause = "";
      if (!getAttributes)
      {
        expandClause = @"?$select=Name,Index,Level,Type,UniqueName";
      }
      if (string.IsNullOrWhiteSpace(normalizedSubsetName) || normalizedSubsetName == "all")
      {
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/Elements('{RESTTools.EncodeEntityNameForUrlString(elementName)}')" + expandClause;
      }
      else
      {
        var subsetType = (prioritizePrivate && Dimensions.SubsetExists(dimensionName, subsetName, false)) ? "PrivateSubsets" : "Subsets";
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/{subsetType}('{RESTTools.EncodeEntityNameForUrlString(subsetName)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(elementName)}')" + expandClause;
      }

      return GetSubsetElementFromQuery(query);
    }

    /// <summary>
    /// Gets an instance of an element in the provided subset by element name.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension containing the to fetch element</param>
    /// <param name="hierarchy">The name of the hierarchy containing the to fetch element</param>
    /// <param name="subsetName">The name of the subset containing the element to fetch</param>
    /// <param name="elementName">The name of the element to fetch within the provided subset</param>
    /// <param name="getAttributes">If set to <see langword="true"/> (the default value), the request will return the Attributes member on the returned object</param>
    /// <param name="prioritizePrivate">Whether to prioritize private subsets, else Public</param>
    /// <returns>The element retrieved for the subset, else throws an exception</returns>
    public IElement GetSubsetElementByElementName(string dimensionName, string hierarchy, string subsetName, string elementName, bool getAttributes = true, bool prioritizePrivate = true)
    {
      var normalizedSubsetName = (subsetName == null ? "" : StringHelperFunctions.StripSpacesFromString(subsetName).ToLowerInvariant());
      string query;
      string expandClause = "";
      if (!getAttributes)
      {
        expandClause = @"?$select=Name,Index,Level,Type,UniqueName";
      }
      if (string.IsNullOrWhiteSpace(normalizedSubsetName) || normalizedSubsetName == "all")
      {
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchy)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(elementName)}')" + expandClause;
      }
      else
      {
        var subsetType = (prioritizePrivate && Dimensions.SubsetExists(dimensionName, subsetName, false)) ? "PrivateSubsets" : "Subsets";
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchy)}')/{subsetType}('{RESTTools.EncodeEntityNameForUrlString(subsetName)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(elementName)}')" + expandClause;
      }

      return GetSubsetElementFromQuery(query);
    }

    /// <summary>
    /// Gets an instance of an element in the provided subset by element index.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension containing the to fetch element</param>
    /// <param name="subsetName">The name of the subset containing the element to fetch</param>
    /// <param name="index">The one-based index of the element to get within the subset provided</param>
    /// <param name="getAttributes">If set to <see langword="true"/> (the default value), the request will return the Attributes member on the returned object</param>
    /// <param name="prioritizePrivate">Whether to prioritize private subsets, else Public</param>
    /// <returns>The element retrieved for the subset, else throws an exception</returns>
    public IElement GetSubsetElementByElementIndex(string dimensionName, string subsetName, int index, bool getAttributes = true, bool prioritizePrivate = true)
    {
      var normalizedSubsetName = (subsetName == null ? "" : StringHelperFunctions.StripSpacesFromString(subsetName).ToLowerInvariant());
      string query;

      string expandClause = "";
      if (!getAttributes)
      {
        expandClause = @"$select=Name,Index,Level,Type,UniqueName&";
      }
      if (string.IsNullOrWhiteSpace(normalizedSubsetName) || normalizedSubsetName == "all")
      {
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/Elements?{expandClause}$filter=Index eq {index}";
      }
      else
      {
        var subsetType = (prioritizePrivate && Dimensions.SubsetExists(dimensionName, subsetName, false)) ? "PrivateSubsets" : "Subsets";
        query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/{subsetType}('{RESTTools.EncodeEntityNameForUrlString(subsetName)}')/Elements?{expandClause}$skip={index-1}&$top=1";
      }

      return GetSubsetElementFromQuery(query);
    }

    /// <OV>
    /// <summary>
    /// Get the size of the dimension.
    /// </summary>
    /// <param name="dimensionName">Name of the dimension</param>
    /// <returns>Number of elements in the specified dimension.</returns>
    /// </OV>
    public int DIMSIZ(string dimensionName)
    {
      // NOTE - Dimension size can be determined for any hierarchy under this endpoint.
      //    This will collect the dimension's default hierarchy element count.
      return (int)RESTTools.GetListCount(_connection, "ElementCount", $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/Elements/$count?$format=text/plain");
    }

    /// <OV>
    /// <summary>
    /// Get the number of levels in the specified dimension.
    /// </summary>
    /// <param name="dimensionName">Name of an existing dimension.</param>
    /// <returns>Number of element levels.</returns>
    /// </OV>
    public int DNLEV(string dimensionName)
    {
      return (int)RESTTools.GetListCount(_connection, "LevelsCount", $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/Levels/$count?$format=text/plain");
    }

    /// <OV>
    /// <summary>
    /// Return the weighting that the passed parent uses when consolidating the passed element.
    /// </summary>
    /// <param name="dimensionName">Name of an existing dimension.</param>
    /// <param name="parentName">Name of the consolidated element</param>
    /// <param name="elementName">Name of the consolidating element</param>
    /// <returns>The weight given to a member when it is consolidated by its parent.</returns>
    /// </OV>
    public double ELWEIGHT(string dimensionName, string parentName, string elementName)
    {
			var query = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/DefaultHierarchy/Edges(ParentName='{RESTTools.EncodeEntityNameForUrlString(parentName)}',ComponentName='{RESTTools.EncodeEntityNameForUrlString(elementName)}')?$select=Weight";
			double result = 0;
			var response = RESTFactory.RunSingleGetQuery<ElementWeightGetTask>(Connection, CancellationToken.None, "SubsetElementNameList", query).ConfigureAwait(false).GetAwaiter().GetResult();
      if (response?.ValidateTask() ?? false)
      {
        result = response.ParsedResponseValue.Value;
      }
      response?.Dispose();
			return result;
    }

    // The rules functions below read the element model of the dimension's default hierarchy
    // (elements with their components and weights) and match names ignoring case and spaces.

    public int DIMIX(string dimensionName, string elementName)
    {
      return FindElement(GetDimensionElements(dimensionName), elementName)?.Index ?? 0;
    }

    public string DTYPE(string dimensionName, string elementName)
    {
      // On "}ElementAttributes_<dimension>" the element is an attribute of that dimension: AA, AN or AS.
      const string attributesPrefix = "}ElementAttributes_";
      if (dimensionName.Length > attributesPrefix.Length && dimensionName.StartsWith(attributesPrefix, StringComparison.OrdinalIgnoreCase))
      {
        var attribute = Dimensions.GetElementAttributeDefinitions(dimensionName.Substring(attributesPrefix.Length)).FirstOrDefault(a => SameName(a.Name, elementName));
        return attribute == null ? "" : attribute.Type == AttributeType.Alias ? "AA" : attribute.Type == AttributeType.Numeric ? "AN" : "AS";
      }
      var element = FindElement(GetDimensionElements(dimensionName), elementName);
      return element == null ? "" : element.Type == ElementType.Consolidated ? "C" : element.Type == ElementType.String ? "S" : "N";
    }

    public string ELCOMP(string dimensionName, string elementName, int index)
    {
      var components = FindElement(GetDimensionElementsWithComponents(dimensionName), elementName)?.Components;
      return components != null && index >= 1 && index <= components.Count ? components[index - 1].ChildName : "";
    }

    public int ELCOMPN(string dimensionName, string elementName)
    {
      return FindElement(GetDimensionElementsWithComponents(dimensionName), elementName)?.Components.Count ?? 0;
    }

    public int ELLEV(string dimensionName, string elementName)
    {
      return FindElement(GetDimensionElements(dimensionName), elementName)?.Level ?? 0;
    }

    public string ELPAR(string dimensionName, string elementName, int index)
    {
      var parents = GetElementParentNames(dimensionName, elementName);
      return index >= 1 && index <= parents.Count ? parents[index - 1] : "";
    }

    public int ELPARPN(string dimensionName, string elementName)
    {
      return GetElementParentNames(dimensionName, elementName).Count;
    }

    public int ELISPAR_and_ELISCOMP(string dimensionName, string elementName, string parentName)
    {
      var components = FindElement(GetDimensionElementsWithComponents(dimensionName), parentName)?.Components;
      return components != null && components.Any(c => SameName(c.ChildName, elementName)) ? 1 : 0;
    }

    public int ELSLEN(string dimensionName, string elementName)
    {
      return FindElement(GetDimensionElements(dimensionName), elementName)?.Name.Length ?? 0;
    }

    public int SUBSIZ(string dimensionName, string subsetName)
    {
      // No subset, or "All", is the whole dimension, as for GetSubsetElementByElementIndex.
      var normalizedSubsetName = StringHelperFunctions.StripSpacesFromString(subsetName ?? "").ToLowerInvariant();
      if (normalizedSubsetName == "" || normalizedSubsetName == "all")
      {
        return DIMSIZ(dimensionName);
      }
      return Dimensions.GetSubsetInfoWithElementList(dimensionName, dimensionName, subsetName)?.ElementList?.Count ?? 0;
    }

    public string GetElementAtIndex(string dimensionName, int index)
    {
      return GetDimensionElements(dimensionName).FirstOrDefault(e => e.Index == index)?.Name ?? "";
    }

    private static bool SameName(string a, string b)
    {
      return StringHelperFunctions.StripSpacesFromString(a ?? "").ToLowerInvariant() == StringHelperFunctions.StripSpacesFromString(b ?? "").ToLowerInvariant();
    }

    private static IElement FindElement(List<IElement> elements, string elementName)
    {
      return elements?.FirstOrDefault(e => SameName(e.Name, elementName));
    }

    /// <summary>
    /// Parents of an element in the order of the dimension's elements.
    /// </summary>
    private List<string> GetElementParentNames(string dimensionName, string elementName)
    {
      return GetDimensionElementsWithComponents(dimensionName)
        .Where(e => e.Components.Any(c => SameName(c.ChildName, elementName)))
        .Select(e => e.Name)
        .ToList();
    }
    #endregion Data Methods

    #region REST Request Direct messaging utility methods

    /// <summary>
    /// Method to send a simple asynchronus REST Post Request to the connected server (for more customized rest request behavior, please use the RESTRequestAsync class )
    /// </summary>
    /// <param name="restCommand">String containing the REST API command to send, for example: 'api/v1/Configuration/ProductVersion/$value'</param>
    /// <param name="requestContent">StringContent content for body of Post. Can be null.</param>
    /// <returns>HTTP Response message</returns>
    public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent )
		{
			if (Connection == null)
			{
				return null;
			}
			return await Connection.ExecutePostCommandAsync(restCommand, requestContent).ConfigureAwait(false);
		}

    /// <summary>
    /// Executes a HTTP patch command
    /// </summary>
    /// <param name="restCommand"></param>
    /// <param name="requestContent"></param>
    /// <returns></returns>
    public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent)
		{
			if (Connection == null)
			{
				return null;
			}
			return await Connection.ExecutePatchCommandAsync(restCommand, requestContent).ConfigureAwait(false);
		}

    /// <summary>
    /// Executes a command asynchronously
    /// </summary>
    /// <param name="restCommand"></param>
    /// <returns></returns>
    public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand)
		{
			if (Connection == null)
			{
				return null;
			}
			return await Connection.ExecuteGetCommandAsync(restCommand).ConfigureAwait(false);
		}

    /// <summary>
    /// Executes a delete command
    /// </summary>
    /// <param name="restCommand"></param>
    /// <returns></returns>
    public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand)
		{
			if (Connection == null)
			{
				return null;
			}
			return await Connection.ExecuteDeleteCommandAsync(restCommand).ConfigureAwait(false);
		}

		/// <summary>
		/// Method to send a simple synchronus REST Post Request to the connected server (for more customized rest request behavior, please use the RESTRequest class )
		/// </summary>
		/// <param name="restCommand">String containing the REST API command to send, for example: 'api/v1/Configuration/ProductVersion/$value'</param>
		/// <param name="requestContent">StringContent content for body of Post. Can be null.</param>
		/// <returns>HTTP Response message</returns>
		public HttpResponseMessage ExecutePostCommand(string restCommand, HttpContent requestContent)
		{
			return Connection.ExecutePostCommandAsync(restCommand, requestContent).ConfigureAwait(false).GetAwaiter().GetResult();
		}
		
    /// <summary>
		/// Method to send a simple synchronus REST Patch Request to the connected server (for more customized rest request behavior, please use the RESTRequest class )
		/// </summary>
		/// <param name="restCommand">String containing the REST API command to send, for example: 'api/v1/Configuration/ProductVersion/$value'</param>
		/// <returns>HTTP Response message</returns>
		public HttpResponseMessage ExecutePatchCommand(string restCommand, HttpContent requestContent)
		{
			return Connection.ExecutePatchCommandAsync(restCommand, requestContent).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Method to send a simple synchronus REST Get Request to the connected server (for more customized rest request behavior, please use the RESTRequestAsync class )
		/// </summary>
		/// <param name="restCommand">String containing the REST API command to send, for example: 'api/v1/Configuration/ProductVersion/$value'</param>
		/// <returns>HTTP Response message</returns>
		public HttpResponseMessage ExecuteGetCommand(string restCommand)
		{
			return Connection.ExecuteGetCommandAsync(restCommand).ConfigureAwait(false).GetAwaiter().GetResult();
		}

    /// <summary>
    /// Executes a delete command
    /// </summary>
    /// <param name="restCommand"></param>
    /// <returns></returns>
		public HttpResponseMessage ExecuteDeleteCommand(string restCommand)
		{
			return Connection.ExecuteDeleteCommandAsync(restCommand).ConfigureAwait(false).GetAwaiter().GetResult();
		}
		#endregion
	}
}
