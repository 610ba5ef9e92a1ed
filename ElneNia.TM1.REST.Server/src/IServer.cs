using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     Provides access to specific servers on the network.
/// </summary>
public interface IServer
{
    /// <summary>
    ///     Gets the connection configuration used to reach this server.
    /// </summary>
    IServerConnectionConfiguration ServerConnectionConfiguration { get; }

    /// <summary>
    ///     Gets the authentication options for this server.
    /// </summary>
    IServerAuthentication AuthenticationOptions { get; }

    /// <summary>
    ///     Gets a value indicating if this server is running or available to connect to.  The last known status of this
    ///     property will be preserved when the server is disconnected. To get the most recent availability state one must call
    ///     `Reconnect` and then check the status of this property.
    /// </summary>
    bool Available { get; }

    /// <summary>
    ///     Gets the configuration for this server.
    /// </summary>
    ServerConfiguration Configuration { get; }

    /// <summary>
    ///     Gets the database directory on disc that this server reads and writes TM1 database files to.
    /// </summary>
    string DatabaseDirectory { get; }

    /// <summary>
    ///     Gets the logging directory on disc that this server writes TM1 logs to.
    /// </summary>
    string LoggingDirectory { get; }

    #region Web Resource Getters

    /// <summary>
    ///     Gets all cellsets on this server.
    /// </summary>
    Cellsets Cellsets { get; }

    /// <summary>
    ///     Gets all chores on the server.
    /// </summary>
    Chores Chores { get; }

    /// <summary>
    ///     Gets the cubes on the server that the active session can see.
    /// </summary>
    Cubes Cubes { get; }

    /// <summary>
    ///     Gets all dimensions on this server that the user can see.
    /// </summary>
    Dimensions Dimensions { get; }

    /// <summary>
    ///     Gets all groups on this server that the user can see.
    /// </summary>
    Groups Groups { get; }

    /// <summary>
    ///     Gets all ODBC Data Sources for this server.
    /// </summary>
    DataSources.ODBCDataSources ODBCDataSources { get; }

    /// <summary>
    ///     Gets if this server thinks it is connected. Use the Reconnect command
    ///     to force a test of the connection validity.
    /// </summary>
    bool Connected { get; }

    /// <summary>
    ///     Gets the session for the current connection, if we have made one.
    /// </summary>
    ISession ActiveSession { get; }

    /// <summary>
    ///     Gets a value indicating if this is a supported version of TM1.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    ///     Gets a value indicating if the server is currently stopped or is starting up.
    /// </summary>
    bool IsStoppedOrStarting { get; }

    /// <summary>
    ///     The name of this server.
    /// </summary>
    string Name { get; }

    /// <summary>
    ///     Gets the processes for this server that the current user can access.
    /// </summary>
    Processes Processes { get; }

    /// <summary>
    ///     Gets the threads running on this server.
    /// </summary>
    ServerThreads Threads { get; }

    /// <summary>
    ///     Gets the TM1 version of this server.
    /// </summary>
    Version Version { get; }

    #endregion

    /// <summary>
    ///     Gets the server port number for non-rest communication with the instance.
    /// </summary>
    uint NonRestServerPortNumber { get; }

    /// <summary>
    ///     Gets the client port number for non-rest communication with the instance.
    /// </summary>
    uint NonRestClientPortNumber { get; }

    /// <summary>
    ///     Gets the client port number for rest communication with the instance.
    /// </summary>
    uint RestPortNumber { get; }

    /// <summary>
    ///     Gets a value indicating if this server is using SSL to encrypt network traffic.
    /// </summary>
    bool UseSsl { get; }

    /// <summary>
    ///     Get the security package name that is configured on this server.
    /// </summary>
    string SecurityPackageName { get; }

    /// <summary>
    ///     Get the services principal name that is configured on this server.
    /// </summary>
    string ServicePrincipalName { get; }

    /// <summary>
    ///     Get the CAM URI that is configured on this server.
    /// </summary>
    string CamUri { get; }

    /// <summary>
    ///     Get the CAM ping passport interval that is configured on this server.
    /// </summary>
    uint CamPingPassportInterval { get; }

    /// <summary>
    ///     Gets a view for a cube defined on this server.
    /// </summary>
    /// <param name="cubeName">The name of the cube from which you wish to retrieve the view</param>
    /// <param name="viewName">
    ///     The name of the view you wish to retrieve. This must be a valid view defined
    ///     in the cube as defined on the server.
    /// </param>
    /// <returns>An IView object that defines the axis, their expressions and selections</returns>
    IView GetCubeView(string cubeName, string viewName);

    /// <summary>
    ///     Gets all defined views for a cube.
    /// </summary>
    /// <param name="cubeName">The name of the cube for which you wish to retrieve all views</param>
    /// <returns>A List of IViews from the server</returns>
    List<IView> GetCubeViews(string cubeName);

    /// <summary>
    ///     Connect to the current server.
    /// </summary>
    /// <param name="credentials">The credentials to use when connecting to the server.</param>
    void Connect(IServerCredentials credentials);

    /// <summary>
    ///     Disconnect from the current server.
    /// </summary>
    void Disconnect();

    /// <summary>
    ///     Reload all server level settings and threads but maintain the existing configuration.
    /// </summary>
    void Refresh();

    /// <summary>
    ///     Closes current request and opens a new one, to start a new changeset.
    ///     Notice, that this method does not work well with TM1 versions prior to 11.4.70.
    /// </summary>
    /// <returns>The id of the new change set.</returns>
    string ChangeSetBegin();

    /// <summary>
    ///     Closes current change set when using RestApi.
    /// </summary>
    /// <param name="changeSetId">Change set Id to close, obtained with ChangeSetBegin()</param>
    /// <returns>Number of closed change sets</returns>
    int ChangeSetEnd(string changeSetId);

    /// <summary>
    ///     Returns a list of Users in the Unit
    /// </summary>
    /// <returns>A list of Users in the Unit</returns>
    List<User> GetAllUsers();

    /// <summary>
    ///     Executes a POST Request with the "REST" command.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <param name="requestContent">The contents of the POST you wish to send (as JSON string content)</param>
    /// <returns>The HTTP response of the request.</returns>
    Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent);

    /// <summary>
    ///     Executes a PATCH Request with the "REST" command.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <param name="requestContent">The contents of the update you wish to send (as JSON string content)</param>
    /// <returns>The HTTP response of the request.</returns>
    Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent);

    /// <summary>
    ///     Executes a GET Request with the "REST" command.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <returns>The HTTP response of the request.</returns>
    Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand);

    /// <summary>
    ///     Executes a DELETE Request with the "REST" command.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <returns>The HTTP response of the request.</returns>
    Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand);

    /// <summary>
    ///     Synchronous overload for <see cref="ExecutePostCommandAsync" />.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <param name="requestContent">The contents of the POST you wish to send (as JSON string content)</param>
    /// <returns>The HTTP response of the request.</returns>
    HttpResponseMessage ExecutePostCommand(string restCommand, HttpContent requestContent);

    /// <summary>
    ///     Synchronous overload for <see cref="ExecutePatchCommandAsync" />.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <param name="requestContent">The contents of the update you wish to send (as JSON string content)</param>
    /// <returns>The HTTP response of the request.</returns>
    HttpResponseMessage ExecutePatchCommand(string restCommand, HttpContent requestContent);

    /// <summary>
    ///     Synchronous overload for <see cref="ExecuteGetCommandAsync" />.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <returns>The HTTP response of the request.</returns>
    HttpResponseMessage ExecuteGetCommand(string restCommand);

    /// <summary>
    ///     Synchronous overload for <see cref="ExecuteDeleteCommandAsync" />.
    /// </summary>
    /// <param name="restCommand">The string after REST/v1 in the TM1 REST API</param>
    /// <returns>The HTTP response of the request.</returns>
    HttpResponseMessage ExecuteDeleteCommand(string restCommand);

    /// <summary>
    ///     Retrieve the contents of a view from a TM1 cube as a tabular view without ordering or axis.
    /// </summary>
    /// <param name="cubeName">The name of the cube for which you wish to retrieve cell data.</param>
    /// <param name="viewName">The name of the view whose contents you wish to retrieve.</param>
    /// <param name="titleSelections">
    ///     Any title selections that need to be included when the view is
    ///     retrieved. This is a dictionary of the dimension names and the selections for it.
    /// </param>
    /// <param name="suppressZeroColumns">
    ///     Overrides the suppression value set in the view and suppresses all columns with zero
    ///     data.
    /// </param>
    /// <param name="suppressZeroRows">Overrides the suppression value set in the view and suppresses all rows with zero data.</param>
    /// <param name="maxCellsPerRequest">
    ///     Limits the number of cells that are returned by executing the query in batches of this
    ///     size. Value must be between 10000 and 1000000 to be accepted.
    /// </param>
    /// <returns>A compiled view as a ViewResultSet object.</returns>
    ViewResultSet RetrieveCubeView(string cubeName, string viewName, Dictionary<string, string> titleSelections, bool? suppressZeroColumns = null, bool? suppressZeroRows = null, int maxCellsPerRequest = 0);

    #region Dimension Methods

    /// <summary>
    ///     Retrieves the list of dimensions defined on this server.
    /// </summary>
    /// <param name="includeControlDimensions">Set to false to exclude any TI control dimensions that start with a "}"</param>
    /// <param name="filters">
    ///     A set of user defined filters that will automatically be applied to the resulting dimension list.
    ///     These filters are not evaluated on the server, they are evaluated on the client once the dimension list has been
    ///     retrieved.
    /// </param>
    /// <returns>List of strings of all dimension names defined on this server.</returns>
    List<string> GetDimensionList(bool includeControlDimensions = true, FilterDefinitions? filters = null);

    #endregion

    #region Cube Methods

    /// <summary>
    ///     Retrieves the list of cubes defined on this server.
    /// </summary>
    /// <param name="includeControlCubes">Set to false to exclude any cubes starting with a "}" (TM1 System Cubes)</param>
    /// <param name="filters">
    ///     A set of user defined filters that will automatically be applied to the resulting cube list.
    ///     These filters are not evaluated on the server, they are evaluated on the client once the cube list has been
    ///     retrieved.
    /// </param>
    /// <returns>List of strings of all cube names defined on this server.</returns>
    List<string> GetCubeList(bool includeControlCubes = true, FilterDefinitions? filters = null);

    /// <summary>
    ///     Retrieves the list of cubes, measures and their dimensions defined on this server.
    /// </summary>
    /// <param name="includeControlCubes">Set to false to exclude any cubes starting with a "}" (TM1 System Cubes)</param>
    /// <param name="filters">
    ///     A set of user defined filters that will automatically be applied to the resulting cube list.
    ///     These filters are not evaluated on the server, they are evaluated on the client once the cube list has been
    ///     retrieved.
    /// </param>
    /// <returns>Dictionary of strings with the key containing the cube name and the value containing the names of the dimensions.</returns>
    Dictionary<string, string> GetCubesMeasuresDimensions(bool includeControlCubes = true, FilterDefinitions? filters = null);

    /// <summary>
    ///     Gets the list of Dimensions on a cube.
    /// </summary>
    /// <param name="cubeName">The cube for which we wish to determine the dimensions.</param>
    /// <returns>A list of dimension names in DIMENSION IX order. Index 0 is IX 1, and so on.</returns>
    List<string> GetCubeDimensionList(string cubeName);

    /// <summary>
    ///     Retrieves the rule defined on this cube if it exists.
    /// </summary>
    /// <param name="cubeName">The name of the cube for which to evaluate the rule.</param>
    /// <returns>A CubeRule object for the requested cube name or `null` if the cube has no rule.</returns>
    ICubeRule? GetCubeRule(string cubeName);

    /// <summary>
    ///     Applies a new rule to a cube
    /// </summary>
    /// <param name="cubeName">The name of the cube to which we want to apply a new rule.</param>
    /// <param name="ruleText">The text of the new rule to apply - this uses standard TI syntax.</param>
    /// <returns>A task with the result of the rule update.</returns>
    Task<ResponseStatus> SetCubeRule(string cubeName, string ruleText);

    /// <summary>
    ///     Retrieves all portal and user-defined view names for a given Cube object.
    /// </summary>
    /// <param name="cubeName">Name of the desired cube.</param>
    /// <param name="publicViews">If true, this method will return only public views. Otherwise, it will return only private views.</param>
    /// <returns>List of view names.</returns>
    List<string> GetCubeViewList(string cubeName, bool publicViews = true);

    #endregion

    #region Dimension Element Methods

    /// <summary>
    ///     Get a list of hierarchies for a dimension.
    /// </summary>
    /// <param name="dimensionName">The dimension for which to retrieve hierarchy names.</param>
    /// <returns>List of strings that define the names of the hierarchies.</returns>
    List<string> GetDimensionHierarchyList(string dimensionName);

    /// <summary>
    ///     Gets a list of private and public subsets for a dimension.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which the subsets will be retrieved.</param>
    /// <param name="hierarchyName">The hierarchy for which to retrieve the subsets.</param>
    /// <param name="publicSubsets">If true, this method will return only public subsets. Otherwise, it will return only private subsets.</param>
    /// <returns>List of tuples (subsetName, subsetAlias) defined in the dimension.</returns>
    List<Tuple<string, string>> GetDimensionSubsetList(string dimensionName, string? hierarchyName = null, bool publicSubsets = true);

    /// <summary>
    ///     Retrieves the list of elements from this dimension.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the elements.</param>
    /// <param name="hierarchyName">The named hierarchy for which to retrieve the element list. If none provided, uses the default hierarchy.</param>
    /// <returns>A list of element names for the requested dimension.</returns>
    List<string> GetDimensionElementList(string dimensionName, string? hierarchyName = null);

    /// <summary>
    ///     Retrieves the list of elements from this dimension. Omits data about Component Elements.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the elements.</param>
    /// <param name="hierarchyName">The named hierarchy for which to retrieve the element lists. If none provided, use the default hierarchy.</param>
    /// <returns>A list of element names for the requested dimension.</returns>
    List<IElement> GetDimensionElements(string dimensionName, string? hierarchyName = null);

    /// <summary>
    ///     Retrieves the list of elements from this dimension including data about Component Elements.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the elements.</param>
    /// <param name="hierarchyName">The named hierarchy for which to retrieve the element list. If none provided, use the default hierarchy.</param>
    /// <returns>A list of element names for the requested dimension.</returns>
    List<IElement> GetDimensionElementsWithComponents(string dimensionName, string? hierarchyName = null);

    /// <summary>
    ///     Retrieves the element at the desired index in the provided subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the element</param>
    /// <param name="subsetName">The subset from which to retrieve the element.</param>
    /// <param name="elementName">The name of the element to retrieve.</param>
    /// <param name="getAttributes">If true, get attributes, otherwise do not.</param>
    /// <param name="prioritizePrivate">
    ///     Whether to prioritize private subsets if an element has
    ///     a public and private subset by the same name.
    /// </param>
    /// <returns>An Element object for the requested element, returns null if no element exists by that name.</returns>
    IElement? GetSubsetElementByElementName(string dimensionName, string subsetName, string elementName, bool getAttributes = true, bool prioritizePrivate = true);

    /// <summary>
    ///     Retrieves the element at the desired index in the provided subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the element</param>
    /// <param name="hierarchy">The hierarchy on the dimension from which to retrieve the element.</param>
    /// <param name="subsetName">The subset from which to retrieve the element.</param>
    /// <param name="elementName">The name of the element to retrieve.</param>
    /// <param name="getAttributes">If true, get attributes, otherwise do not.</param>
    /// <param name="prioritizePrivate">
    ///     Whether to prioritize private subsets if an element has
    ///     a public and private subset by the same name.
    /// </param>
    /// <returns>An Element object for the requested element, returns null if no element exists by that name.</returns>
    IElement? GetSubsetElementByElementName(string dimensionName, string hierarchy, string subsetName, string elementName, bool getAttributes = true, bool prioritizePrivate = true);

    /// <summary>
    ///     Retrieves the element at the desired index in the provided subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the element</param>
    /// <param name="subsetName">The subset from which to retrieve the element.</param>
    /// <param name="index">The (1-based) index of the element to retrieve;</param>
    /// <param name="getAttributes">If true, get attributes, otherwise do not.</param>
    /// <param name="prioritizePrivate">
    ///     Whether to prioritize private subsets if an element has
    ///     a public and private subset by the same name.
    /// </param>
    /// <returns>An Element object for the requested element, returns null if no element exists at that index.</returns>
    IElement? GetSubsetElementByElementIndex(string dimensionName, string subsetName, int index, bool getAttributes = true, bool prioritizePrivate = true);

    /// <summary>
    ///     Retrieves the list of elements from an existing named public or private subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which we are retrieving elements.</param>
    /// <param name="hierarchyName">
    ///     The named hierarchy for which we are getting the element list. If none provided, use the
    ///     default hierarchy.
    /// </param>
    /// <param name="subsetExpression">
    ///     The MDX or Basic (ie TM10 Sequential Syntax) expression that will be used to create the
    ///     session level subset to return.
    /// </param>
    /// <param name="selectedAlias">An optional alias attribute that will expand all element alias attributes to a single value.</param>
    /// <param name="expandAbove">If true, will expand above any base level subset.</param>
    /// <returns>A list of element names for the requested subset</returns>
    List<string> GetSubsetElementList(string dimensionName, string? hierarchyName = null, string? subsetExpression = null, string? selectedAlias = null, bool expandAbove = false);

    /// <summary>
    ///     Retrieves a list of ordinals defined by an MDX expression that we can use later to retrieve cell data.
    /// </summary>
    /// <remarks>
    ///     There are some security restrictions built-in and only certain requests can be made like valid set expressions that
    ///     return tuples.
    /// </remarks>
    /// <param name="mdxSetExpression">
    ///     The MDX set expression that we wish to run. This will return an Ordinals object that represents
    ///     the values defined by this expression.
    /// </param>
    /// <param name="dimensionName">The dimension in which we wish to execute the set expression.</param>
    /// <param name="hierarchyName">Optional. The hierarchy on which we wish to execute. If not provided, will use the default
    /// hierarchy.</param>
    /// <param name="expandAbove">
    ///     If true, will include all aggregated elements above the selected subset in the first level of
    ///     the ordinal list
    /// </param>
    /// <returns>Axis object containing the element names and indexes for the exected MDX expression.</returns>
    Axis GetAxisSetFromMdxQuery(string mdxSetExpression, string? dimensionName = null, string? hierarchyName = null, bool expandAbove = false);

    /// <summary>
    ///     Retrieves the elements from this dimension.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the elements.</param>
    /// <param name="hierarchyName">
    ///     The named hierarchy for which to retrieve the element lists. If none provided, use the
    ///     default hierarchy.
    /// </param>
    /// <param name="subsetExpression">
    ///     The MDX or Basic (ie TM10 Sequential Syntax) expression that will be used to create the
    ///     session level subset to return.
    /// </param>
    /// <param name="expandAbove">
    ///     If true, will expand above any base level subset. Make sure to set expandAbove to False if
    ///     list contains elements from hierarchies other than default.
    /// </param>
    /// <returns>A list of element names for all elements in the requested dimension.</returns>
    List<IElement> GetSubsetElements(string dimensionName, string? hierarchyName = null, string? subsetExpression = null, bool expandAbove = false);

    #endregion

    #region Subset Methods

    /// <summary>
    ///     Creates a new session level subset on a dimension based on an expression.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension against which to create a new subset.</param>
    /// <param name="hierarchyName">
    ///     The named hierarchy for which to retrieve the element lists. If none provided, use the
    ///     default hierarchy.
    /// </param>
    /// <param name="subsetExpression">
    ///     The MDX or Basic (ie TM10 Sequential Syntax) expression that will be used to create the
    ///     session level subset to return. If no value is provided, the system default Leaves_{hierarchyName} subset will be
    ///     used.
    /// </param>
    /// <param name="selectedAlias">An optional alias attribute that will expand all element alias attributes to a single value.</param>
    /// <param name="expandAbove">
    ///     If true, will expand above any base level subset. Make sure to set expandAbove to False if
    ///     list contains elements from hierarchies other than default.
    /// </param>
    /// <returns>The session subset ID</returns>
    /// <remarks>This ID is only valid within the session that created the subset.</remarks>
    string CreateSessionSubset(string dimensionName, string? hierarchyName, string? subsetExpression = null, string? selectedAlias = null, bool expandAbove = false);

    /// <summary>
    ///     Checks if a session level subset exists.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension on which we will check for a session subset.</param>
    /// <param name="hierarchyName">The named hierarchy for which to see if the session subset exists.</param>
    /// <param name="sessionSubsetId">The id of the session subset to check for existence.</param>
    /// <returns>True if a session subset exists.</returns>
    bool SessionSubsetExists(string dimensionName, string? hierarchyName, string sessionSubsetId);

    /// <summary>
    ///     Retrieves the elements from a session level subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the elements.</param>
    /// <param name="hierarchyName">
    ///     The named hierarchy for which to retrieve the element lists. If none provided, use the
    ///     default hierarchy.
    /// </param>
    /// <param name="sessionSubsetId">The id of the session subset to retrieve elements.</param>
    /// <returns>A list of element names for all elements in the requested dimension.</returns>
    List<IElement> GetSessionSubsetElements(string dimensionName, string? hierarchyName, string sessionSubsetId);

    /// <summary>
    ///     Destroys a session level subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension on which we will destroy a session subset.</param>
    /// <param name="hierarchyName">The named hierarchy for which to destroyed the session subset.</param>
    /// <param name="sessionSubsetId">The id of the session subset to destroy.</param>
    void DestroySessionSubset(string dimensionName, string? hierarchyName, string sessionSubsetId);

    #endregion

    #region Application Methods

    #region Application Folders

    /// <summary>
    ///     Get a list of top sub-folders available on the server level.
    /// </summary>
    /// <param name="path">(Optional) the folder path to search</param>
    /// <param name="isPrivate">If true, this method will return only private subfolders. Otherwise, it will return only public subfolders.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>A list of ApplicationFolder objects</returns>
    Task<List<Applications.ApplicationFolder>> GetApplicationFolders(string? path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Get an application folder object by path.
    /// </summary>
    /// <param name="path">The reference to the Application starting from the server node in the tree.</param>
    /// <param name="isPrivate">If true, this method will return only private subfolders. Otherwise, it will return only public subfolders.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationFolder object matching the query or InvalidApplicationFolder if not present.</returns>
    Task<Applications.ApplicationFolder> GetApplicationFolder(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Add a folder to this server.
    /// </summary>
    /// <param name="name">Name of the new folder.</param>
    /// <param name="parentPath">
    ///     Path of the parent folder into which this new folder should be placed. If not provided this
    ///     will default to the Server level directory.
    /// </param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>The ApplicationFolder object that was just created.</returns>
    Task<Applications.ApplicationFolder> AddApplicationFolder(string name, string? parentPath = null, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Delete an application folder on this server. This will perform a hard delete.
    /// </summary>
    /// <param name="path">Path of the folder to delete.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    Task DeleteApplicationFolder(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Rename an existing folder on this server.
    /// </summary>
    /// <param name="path">The path of the folder to rename.</param>
    /// <param name="newName">The new name to apply to the folder.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationFolder object with the updated folder reference.</returns>
    Task<Applications.ApplicationFolder> RenameApplicationFolder(string path, string newName, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Copies a folder and its descendants (if any) to another folder on the current server.
    /// </summary>
    /// <param name="folderPath">The path to the folder that will be copied.</param>
    /// <param name="newParentPath">Optional. The path of the folder to which the source will be copied. If not provided, the parent folder will be used.</param>
    /// <param name="newName">Optional. The name under which to store the new folder. If not provided, the parent folder's name will be used.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationFolder object with the updated folder reference.</returns>
    Task<Applications.ApplicationFolder> CopyApplicationFolder(string folderPath, string? newParentPath = null, string? newName = null, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Move an existing folder on this server to another location, with the option to rename it. Descendant objects, if any, are included in this added folder.
    /// </summary>
    /// <param name="folderPath">Path of the folder to copy.</param>
    /// <param name="newParentPath">The path of the folder to which the source will be copied.</param>
    /// <param name="newName">Optional. The new name to apply to the folder.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationFolder object with the updated folder reference.</returns>
    Task<Applications.ApplicationFolder> MoveApplicationFolder(string folderPath, string newParentPath, string? newName = null, bool isPrivate = false, CancellationToken cancel = default);

    #endregion

    #region Application Document Reference

    /// <summary>
    ///     Get a list of all Application Document References that are children to a given folder.
    /// </summary>
    /// <param name="path">Path to the server level folder in which the descendants will be returned.</param>
    /// <param name="isPrivate">If true, this method will return only private documents. Otherwise, it will return only public documents.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>A list of ApplicationDocumentReference objects under the provided server level folder.</returns>
    Task<List<Applications.ApplicationDocumentReference>> GetApplicationDocumentReferences(string path, bool isPrivate = false, CancellationToken cancel = default);

    #endregion

    #region Application Document

    /// <summary>
    ///     Get a list of all Application Documents attached to this server level folder.
    /// </summary>
    /// <param name="path">Path to the server level folder in which the documents will be returned.</param>
    /// <param name="isPrivate">If true, this method will return only private documents. Otherwise, it will return only public documents.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>A list of ApplicationDocument objects under the specified server level folder.</returns>
    Task<List<Applications.ApplicationDocument>> GetApplicationDocuments(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Gets an application document object by path.
    /// </summary>
    /// <param name="path">The reference to the Application starting from the server node in the tree.</param>
    /// <param name="isPrivate">If true, this method will return only private documents. Otherwise, it will return only public documents.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationDocument object matching the query or InvalidApplicationDocument object if not found.</returns>
    Task<Applications.ApplicationDocument?> GetApplicationDocument(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Gets an application document object's content.
    /// </summary>
    /// <param name="path">The path to the document on the server.</param>
    /// <param name="isPrivate">If true, this method will return only private documents. Otherwise, it will return only public documents.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>A stream with the document content.</returns>
    Task<Stream?> GetApplicationDocumentContent(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Updates an application document object's content.
    /// </summary>
    /// <param name="path">The path to the document on the server.</param>
    /// <param name="content">The updated document content.</param>
    /// <param name="isPrivate">If true, this method will return only private documents. Otherwise, it will return only public documents.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    Task SetApplicationDocumentContent(string path, Stream content, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Adds a new document to a specified folder on this server. This does not upload any content only the reference to the
    ///     document.
    /// </summary>
    /// <param name="name">The name of the new document.</param>
    /// <param name="parentPath">Optional. The parent folder that will hold this new document.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationDocumentReference object for the created document.</returns>
    Task<Applications.ApplicationDocumentReference> AddApplicationDocument(string name, string? parentPath = null, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Delete an application document from this server. This will perform a hard delete.
    /// </summary>
    /// <param name="path">Path of the document to delete.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    Task DeleteApplicationDocument(string path, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Rename an existing document on this server.
    /// </summary>
    /// <param name="path">The path of the folder to rename.</param>
    /// <param name="newName">The new name to apply to the document.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationDocumentReference object with the renamed document's info.</returns>
    Task<Applications.ApplicationDocumentReference> RenameApplicationDocument(string path, string newName, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Copies an application document reference &amp; possibly content to another folder on the current server.
    /// </summary>
    /// <param name="documentPath">The path to the document that will be copied.</param>
    /// <param name="newParentPath">Optional. The path of the folder to which the source will be copied.</param>
    /// <param name="newName">Optional. The name under which to store the new document.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationDocumentReference object with the document copy's info.</returns>
    Task<Applications.ApplicationDocumentReference> CopyApplicationDocument(string documentPath, string? newParentPath = null, string? newName = null, bool isPrivate = false, CancellationToken cancel = default);

    /// <summary>
    ///     Move an existing document on this server to another location, with the option to rename it.
    /// </summary>
    /// <param name="documentPath">Path of the folder to copy.</param>
    /// <param name="newParentPath">The path of the folder to which the source will be copied.</param>
    /// <param name="newName">Optional. The new name to apply to the document.</param>
    /// <param name="isPrivate">If true, access will be restricted to the current user.</param>
    /// <param name="cancel">An optional cancellation token.</param>
    /// <returns>An ApplicationDocumentReference object with the updated folder reference.</returns>
    Task<Applications.ApplicationDocumentReference> MoveApplicationDocument(string documentPath, string newParentPath, string? newName = null, bool isPrivate = false, CancellationToken cancel = default);

    #endregion

    #endregion

    #region Server Connection Management

    /// <summary>
    ///     Event that is fired whenever this server is connected.
    /// </summary>
    event EventHandler ConnectedToServer;

    /// <summary>
    ///     Event that is fired whenever we disconnect from this server.
    /// </summary>
    event EventHandler DisconnectedFromServer;

    /// <summary>
    ///     Reset the underlying network stack and all connections on this server for the currently active session. This
    ///     can happen automatically if there is a communication failure with the TI Server.
    /// </summary>
    void Reconnect();

    #endregion

    #region TI Functions

    /// <summary>
    ///     Retrieves the (1-based) index of an element within a dimension.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the element index.</param>
    /// <param name="elementName">The name of the element for which to retrieve the index.</param>
    /// <returns>The (1-based) index of the element provided.</returns>
    int DIMIX(string dimensionName, string elementName);

    /// <summary>
    ///     Retrieves the size (number of elements) of a dimension.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension for which to retrieve size.</param>
    /// <returns>The size of the requested dimension.</returns>
    int DIMSIZ(string dimensionName);

    /// <summary>
    ///     Retrieves the depth of a dimension, which corresponds to the maximum depth of its hierarchies (for more information
    ///     on hierarchies, see HiID and CubeRule in the TM1 Server Programmer’s Guide).
    /// </summary>
    /// <remarks>Hierarchy level 0 is used for the string base element.</remarks>
    /// <param name="dimensionName">The name of the dimension for which you want to determine the depth.</param>
    /// <returns>The depth for the requested dimnension.</returns>
    int DNLEV(string dimensionName);

    /// <summary>
    ///     Retrieves the name of a common dimension type for an element.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the element type. This should be "}ElementAttributes_xxxx"</param>
    /// <param name="elementName">The element name for which to retrieve the element type.</param>
    /// <returns>The element type, represented as a string</returns>
    string DTYPE(string dimensionName, string elementName);

    /// <summary>
    ///     Retrieves the name of a component in a complex element.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the element component(s).</param>
    /// <param name="elementName">The element name for which to retrieve the component(s).</param>
    /// <param name="index">The (1-based) index of the component for which to retrieve the name from the list.</param>
    /// <returns>The name of the requested element as a string.</returns>
    string ELCOMP(string dimensionName, string elementName, int index);

    /// <summary>
    ///     Retrieves the number of components (children) of an element; 0 for an element that is not consolidated.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the element component(s).</param>
    /// <param name="elementName">The element name for which to retrieve the component(s).</param>
    /// <returns>The number of the element's components.</returns>
    int ELCOMPN(string dimensionName, string elementName);

    /// <summary>
    ///     Retrieves the element level. This function is useful for retrieving the hierarchy level (or generation) of an
    ///     element in a dimension being used as a time dimension with UPPER, VALUE, and LOWER data types assigned to its
    ///     elements. A value of ‘1’ is returned for any element in the UPPER data type, and a value of ‘0’ is returned for any
    ///     element in the LOWER data type.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the element level.</param>
    /// <param name="elementName">The element name for which to retrieve the level.</param>
    /// <returns>The hierarchy level of an element.</returns>
    int ELLEV(string dimensionName, string elementName);

    /// <summary>
    ///     Retrieves the name of an element in a consolidation.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the element name.</param>
    /// <param name="elementName">The element name for which to retrieve the consolidation parent.</param>
    /// <param name="index">The (1-based) index of the element parent for which to retrieve the name from the list.</param>
    /// <returns>The name of the requested element as a string.</returns>
    string ELPAR(string dimensionName, string elementName, int index);

    /// <summary>
    ///     Retrieves the number of parents for a given element in a specific dimension.
    /// </summary>
    /// <param name="dimensionName">The dimension name from which to retrieve the names of all the element's parents.</param>
    /// <param name="elementName">The element name for which to retrieve the consolidation parents.</param>
    /// <returns>The total number of parents for an element in a dimension.</returns>
    int ELPARPN(string dimensionName, string elementName);

    /// <summary>
    ///     Returns TRUE if the element is a member of its TI parent consolidation, or FALSE otherwise.
    /// </summary>
    /// <param name="dimensionName">The dimension in which the child resides.</param>
    /// <param name="elementName">The name of the child element.</param>
    /// <param name="parentName">The name of the parent element.</param>
    /// <returns>
    ///     Non-zero, if the element is a member of the consolidation. <br />
    ///     0, if the element is not a member of the consolidation.
    /// </returns>
    int ELISPAR_and_ELISCOMP(string dimensionName, string elementName, string parentName);

    /// <summary>
    ///     Retrieves the number of characters in the name of an element (0 when the element does not exist).
    /// </summary>
    /// <param name="dimensionName">The dimension name in which the element resides.</param>
    /// <param name="elementName">The element name whose length to retrieve.</param>
    /// <returns>The number of characters in the element's name.</returns>
    int ELSLEN(string dimensionName, string elementName);

    /// <summary>
    ///     Retrieves the weighting of a given element consolidated under a given parent in the specified dimension.
    /// </summary>
    /// <param name="dimensionName">The dimension you want to be checked for the specified element and parent.</param>
    /// <param name="parentName">The name of the parent. If the parent is a name literal, it must be in quotes.</param>
    /// <param name="elementName">The name of the element whose weighting you want to return. If the element is a name literal, it must be in quotes.</param>
    /// <returns>The weighting of the child element in the parent element. An integer is returned if both element and parent exist within the dimension; otherwise a zero is returned.</returns>
    double ELWEIGHT(string dimensionName, string parentName, string elementName);

    /// <summary>
    ///     Retrieves the number of elements in the specified subset.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve subset.</param>
    /// <param name="subsetName">The name of the subset we wish to retrieve a count of elements.</param>
    /// <returns>The number of elements in the specified subset.</returns>
    int SUBSIZ(string dimensionName, string subsetName);

    /// <summary>
    ///     Retrieves the element at the desired index.
    /// </summary>
    /// <param name="dimensionName">The name of the dimension from which to retrieve the element</param>
    /// <param name="index">The index of the element to retrieve;</param>
    /// <returns>
    ///     An Element object for the requested element, returns empty string if no element exists by that name or no
    ///     element at such index.
    /// </returns>
    string GetElementAtIndex(string dimensionName, int index);

    #endregion
}
