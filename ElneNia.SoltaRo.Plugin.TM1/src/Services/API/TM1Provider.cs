/*
 * Wraps a connected TM1 REST server behind ITM1Provider. It answers requests for cube values,
 * elements, dimensions, subsets, attributes and application folders, and for the life of the
 * instance it caches most metadata and the cell values it reads. Most server calls go through
 * ExecuteWithRetry or ExecuteWithRetryAsync, which reconnect and retry after a lost session and
 * set a shared flag when the retries run out. Cube values are taken first from the value cache,
 * then from batched MDX cellsets and bulk tuple reads, and last from single-cell reads, and
 * ProcessedTuplesCallbackService hands finished tuples back in chunks. Missing dimensions,
 * subsets, cube dimension lists, elements and attributes are cached as misses, so they throw again
 * without a new server call.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.TM1.REST.Server;
using ElneNia.TM1.REST.Server.Applications;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;
using System.Net.Http.Headers;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API;

/// <inheritdoc />
public class TM1Provider : ITM1Provider
{
    /// <summary>
    /// Server that every member works against; the constructor rejects one that is not connected,
    /// and the retry wrappers may call Reconnect on it after a lost session.
    /// </summary>
    private readonly IServer _server;

    /// <summary>
    /// Stored connection given at construction; GetCellset reads its UseStreamingParser metadata
    /// property from it, with true as the default.
    /// </summary>
    public TM1StoredImpersonatingConnection StoredConnection { get; }
    /// <summary>
    /// Set by GetCubeDimensionListFromCache when a cube's first dimension is Sandboxes; value reads
    /// then put a Base member in front of each tuple. Once set it stays set for this provider and
    /// applies to every cube read through it.
    /// </summary>
    private bool _hasSandbox;
    /// <summary>
    /// Number of server calls per operation name, raised by AddCall; a concurrent dictionary
    /// because parallel batches count calls at the same time.
    /// </summary>
    public ConcurrentDictionary<string, int> CallCounter { get; } = new();

    /// <summary>
    /// Cube objects keyed by the name as given, including any prefix before a colon; only cubes the
    /// server returned are stored.
    /// </summary>
    private readonly Dictionary<string, Cube?> _cubeCache = new Dictionary<string, Cube?>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Cell values keyed by Tm1Tuple.CreateTupleKey when written from query results and read by
    /// Tm1Tuple.QualifiedKey, so the two must agree for a hit. A value can be a plain value, "#N/A"
    /// for an error cell, or an exception object from a failed single read.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _cubeValueCache = new ConcurrentDictionary<string, object?>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Dimension objects by name; a null entry marks a dimension the server did not return, and
    /// GetDimensionByName throws for it without asking again.
    /// </summary>
    private readonly Dictionary<string, Dimension?> _dimensionCache = new Dictionary<string, Dimension?>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Cube dimension lists by cube name as given, with a leading Sandboxes dimension removed; a
    /// null entry marks a cube that does not exist.
    /// </summary>
    private readonly Dictionary<string, List<string>?> _dimListCache = new Dictionary<string, List<string>?>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Attribute definitions keyed "dimension|attribute"; one server call fills in every attribute
    /// of a dimension at once.
    /// </summary>
    private readonly Dictionary<string, IAttributeDefinition?> _elementAttributesCache = new Dictionary<string, IAttributeDefinition?>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Subfolders per parent folder path, keyed by folder name. Unlike the other caches these use
    /// the default string comparer, so paths and names match case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationFolder>> _appFolderFolders = new ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationFolder>>();
    /// <summary>
    /// Documents per folder path, keyed by document name, with the same case-sensitive default
    /// comparer as the folder cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationDocument>> _appFolderDocuments = new ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationDocument>>();
    /// <summary>
    /// Per dimension, elements keyed by their own name and by the name they were asked for, so an
    /// alias resolves to the same Element; a null value records a name that was not found.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Element?>> _elementCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, Element?>>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Per dimension, elements keyed "hierarchy|name" for the hierarchy overload of
    /// GetElementByName; null values record misses as in the dimension cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Element?>> _hierarchyElementCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, Element?>>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Per dimension, element names keyed "subset|index", so index lookups reuse the element cache;
    /// a null name records a failed index.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string?>> _elementIndexMapCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, string?>>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Child edges keyed "dimension|element"; a null list records a REST failure for that element.
    /// </summary>
    private readonly Dictionary<string, List<IEdge>> _getChildElementsCache = new Dictionary<string, List<IEdge>>(new CaseAndSpaceInsensitiveComparer());
    private readonly Dictionary<string, List<IEdge>> _getParentElementsCache = new Dictionary<string, List<IEdge>>(new CaseAndSpaceInsensitiveComparer());
    /// <summary>
    /// Keys "dimension|attribute" of attributes found missing, so later requests throw without
    /// reloading all of the dimension's attributes.
    /// </summary>
    private readonly List<string> _knownBadAttribute = new List<string>();
    /// <summary>
    /// Subset info keyed "dimension|subset"; null marks a subset that exists neither as public nor
    /// as private.
    /// </summary>
    private readonly Dictionary<string, ISubset?> _subsetInfoCache = new Dictionary<string, ISubset?>(new CaseAndSpaceInsensitiveComparer());
    private bool _failingWithRestNotLoggedInException;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="service"></param>
    /// <param name="storedConnection"></param>
    /// <exception cref="Exception"></exception>
    public TM1Provider(IServer service, TM1StoredImpersonatingConnection storedConnection)
    {
        // Fails at once for a disconnected server; only the retry wrappers later try to reconnect.
        if (!service.Connected) throw new Exception("Not connected to server.");
        StoredConnection = storedConnection;
        _server = service;
    }

    /// <inheritdoc />
    public string ServerName => ExecuteWithRetry(_server, () => _server.Name);

    /// <inheritdoc />
    public Version ServerVersion => ExecuteWithRetry(_server, () => _server.Version);

    /// <inheritdoc />
    public Task<ApplicationDocument> AddApplicationDocument(string parentFolder, string name, Stream content)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public void ClearCounters()
    {
        CallCounter.Clear();
    }

    /// <inheritdoc />
    public void DestroyCellSet(Cellset cellset)
    {
        // DeleteCellset returns nothing, so the lambda returns 0 only to fit ExecuteWithRetry's
        // Func<T>.
        ExecuteWithRetry(_server, () =>
        {
            _server.Cellsets.DeleteCellset(cellset.Id);
            return 0;
        });

    }

    /// <inheritdoc />
    public bool IsExpandAboveMdxSupported()
    {
        return ExecuteWithRetry(_server, () => (_server.Version.CompareTo(RESTConstants.ProductVersion_PA_2_0_0) >= 0)); // TM1 11.x and newer
    }

    /// <summary>
    /// Writes one cell: each tuple member becomes a dimension/element pair of a single UpdateCell,
    /// and CallUpdate posts it with the value. A failure is logged with value and tuple, rethrown,
    /// then wrapped by the outer catch; e.g. members Actual and Sales with server message M give
    /// "The specified DBS cell could not be updated: Actual, Sales. M".
    /// </summary>
    public void UpdateCubeValue(string cubeName, Tm1Tuple tuple, string value, ILogger logger)
    {
        try
        {


        var tupleUpdate = new TupleUpdate();
        var tupleUpdateCell = new UpdateCell();
            foreach (var arg in tuple.Members)
            {
                tupleUpdateCell.AddCell(arg.Dimension, arg.Name);
            }
        tupleUpdate.Cells.Add(tupleUpdateCell);
        tupleUpdate.Value = value;

        try
        {
            CallUpdate(cubeName, [tupleUpdate]);
            logger.LogInformation($"Update Success: Value: {value} | Formula: {tuple}");
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Update Failure: Value: {value} | Formula: {tuple}");
            throw;
        }
        }
        catch (Exception e)
        {
            throw new ArgumentException( $"The specified DBS cell could not be updated: " + string.Join(", ", tuple.Members.Select(x => x.Name)) + ". " + e.Message);
        }
    }

    /// <inheritdoc />
    public void GetMultipleCubeValues(
        string cubeName,
        List<Tm1Tuple> tuples,
        CubeValueSettings cubeValueSettings,
        IArchiveLogger logger,
        Action<List<Tm1Tuple>> doProcessTuples,
        CancellationToken cancellationToken)
    {
        // GetCubeFromCache returns null rather than throwing for an unknown cube, which is what
        // allows the per-tuple error results below.
        var cube = GetCubeFromCache(cubeName);

        //if cube could not be found, every tuple gets an invalid cube result
        if (cube == null)
        {
            // A missing cube does not throw here. Each tuple gets an InvalidCubeException as its
            // result, and the whole list is handed over in one callback.
            tuples.ForEach(x => x.Result = new InvalidCubeException(cubeName));
            doProcessTuples(tuples);
            return;
        }
        // Cancellation is checked only after the missing-cube case, so an unknown cube still
        // reports its errors to the callback.
        cancellationToken.CheckCancel();
        var processedTuplesCallbackService = new ProcessedTuplesCallbackService(doProcessTuples);
        // First pass, with no server call: cached tuples and tuples with the wrong member count go
        // straight to the callback service. TryGetCubeValueFromCache gives the latter an error
        // Result and reports them as answered.
        foreach (var tuple in tuples.Where(TryGetCubeValueFromCache))
        {
            processedTuplesCallbackService.AddHit(tuple);
        }

        // A null Result is the only marker of an unresolved tuple here; these are the tuples to
        // query.
        var queryTuples = tuples.Where(x => x.Result == null).ToList();
        if (queryTuples.Any())
        {
            try
            {
                logger.LogDebug("Requesting values from cube(" + cube.Name + ")");

                // TupleBatchService splits the remaining tuples into batches. Each batch offers
                // crosstab MDX queries, and RemoveTuple takes out the tuples those queries answer,
                // so that only the leftovers reach the bulk read.
                var parser =
                        new TupleBatchService(logger, cubeValueSettings, cube.Name);

                    var batches = parser.Parse(queryTuples);

                    // Batches run in parallel on up to BatchThreadCount threads; ParallelOptions
                    // treats -1 as no limit and rejects 0. Batches share the caches, CallCounter
                    // and the callback service, which is why those are concurrent dictionaries or
                    // locked.
                    var parallelThreadCount = cubeValueSettings.BatchThreadCount;
                    Parallel.ForEach(batches, new ParallelOptions() { MaxDegreeOfParallelism = parallelThreadCount }, batch =>



                    {
                        //perform mdx queries
                        var batchQueries = batch.GetMdxQueries();
                        // Numbers the crosstab queries within this batch, for the debug log only.
                        int crosstabId = 1;
                        foreach (var batchQuery in batchQueries)
                        {
                            cancellationToken.CheckCancel();
                            try
                            {
                                logger.LogDebug(
                                    $"Batch #{batch.BatchId,-4} CROSSTAB #{crosstabId,-4} Batch Count: {batch.TupleCount(),-8} Query Count: {batchQuery.CellCount,-8} Efficiency: {batchQuery.Efficiency,2}%  Hits: {batchQuery.HitCount,-8} Rows: {batchQuery.RowCount,-5} Cols: {batchQuery.ColCount,-5} ");
                                crosstabId++;


                                AddCall("GetCellset");
                                // Each crosstab becomes a server-side cellset; every returned cell
                                // is cached under a key rebuilt from its members, and that key is
                                // then used to find the batch tuple it answers.
                                var cellset = ExecuteWithRetry(_server,
                                    () => _server.Cellsets.AddCellset(batchQuery.MDXQuery,
                                        true));

                                foreach (var cell in cellset.Cells)
                                {
                                    // SubsetMunMappings replace returned member unique names with
                                    // the names the batch query mapped them to, so the rebuilt key
                                    // matches the tuple's QualifiedKey.
                                    var cubeValueId = AddCachedCubeValue(cube.Name, cell.Members, cell.IsError,
                                        cell.Value, batchQuery.SubsetMunMappings);

                                    var batchTuple = batch.RemoveTuple(cubeValueId);
                                    // RemoveTuple gives null for a cell that matches no remaining
                                    // tuple in this batch; such a cell only fills the cache.
                                    if (batchTuple != null && TryGetCubeValueFromCache(batchTuple))
                                    {
                                        processedTuplesCallbackService.AddHit(batchTuple);
                                    }
                                }
                                // Frees the server-side cellset once all of its cells are cached.
                                DestroyCellSet(cellset);
                            }
                            catch (Exception ex)
                            {
                                // A failed crosstab is only logged; its tuples stay in the batch
                                // and are picked up by the bulk read below.
                                logger.LogError(ex,
                                    $"Querying Batch #{batch.BatchId,-4} CROSSTAB #{crosstabId,-4} Query Failed: {batchQuery.MDXQuery}");
                            }
                        }

                        try
                        {
                            // Tuples the crosstabs did not answer are read by explicit tuple list.
                            // ToList builds a new member list per tuple, so inserting the sandbox
                            // member below leaves the tuple's own members unchanged.
                            var batchList = batch.GetTuples().Select(x => x.Members.ToList<ICellTupleItem>()).ToList();


                            if (batchList.Count > 0)
                            {
                                AddCall("GetCubeValuesInBulk");
                                logger.LogDebug(
                                    $"Batch #{batch.BatchId,-4} TUPLELIST      Batch Count: {batch.TupleCount(),-8} Query Count: {batchList.Count,-8} Page Size: {cubeValueSettings.CubeBatchSize,-8}");

                                if (_hasSandbox)
                                {
                                    //inject sandbox member
                                    foreach (var incomingList in batchList)
                                    {
                                        // Sandboxed cubes expect the Sandboxes member first;
                                        // AddCachedCubeValue drops [Sandboxes].[Sandboxes].[Base]
                                        // again, so cache keys stay the same as the tuples' keys.
                                        incomingList.Insert(0, new CellMemberTupleItem("Base"));
                                    }
                                }

                                // CubeBatchSize is passed as the page size, as the log line calls
                                // it, and IgnoreProgress takes the progress reports.
                                var cellValues = ExecuteWithRetry(_server, () => cube.GetValues(batchList,
                                    true,
                                    cubeValueSettings.CubeBatchSize,
                                    false,
                                    IgnoreProgress));

                                foreach (var cellValue in cellValues)
                                {
                                    var cubeValueId = AddCachedCubeValue(cube.Name, cellValue.Members,
                                        cellValue.IsError, cellValue.Value, null);

                                    //find the tuple by table.
                                    var batchTuple = batch.RemoveTuple(cubeValueId);
                                    if (batchTuple != null && TryGetCubeValueFromCache(batchTuple))
                                    {
                                        processedTuplesCallbackService.AddHit(batchTuple);
                                    }
                                }
                            }
                              
                        }
                        catch (Exception ex)
                        {
                            // Bulk failures are logged only at debug level; unanswered tuples keep
                            // a null Result and are read one at a time after the parallel loop.
                            logger.LogDebug(ex,
                                $"Querying Batch #{batch.BatchId} Query Failed");
                        }

                    });
 
            }
            catch (Exception e)
            {
                // Errors that escape the per-query handlers are logged and rethrown, so the caller
                // gets the exception and Finish never runs.
                logger.LogError(e, $"Failed to retrieve batch of cube values");
                throw;
            }
        }

        cancellationToken.CheckCancel();

        // Last pass, one cell at a time for anything still without a Result; each of these tuples
        // goes to the callback service whatever the read produced.
        queryTuples = tuples.Where(x => x.Result == null).ToList();
        foreach (var tuple in queryTuples)
        {
            cancellationToken.CheckCancel();
            GetCubeValueFromCacheOrServer(cube, tuple);
            processedTuplesCallbackService.AddHit(tuple);
        }

        // Hands over whatever is left below the 2500 threshold; by now Parallel.ForEach has
        // returned, so no batch thread still adds hits.
        processedTuplesCallbackService.Finish();
    }

    /// <summary>
    /// No-op progress callback passed to cube.GetValues.
    /// </summary>
    internal static void IgnoreProgress(int progress)
    {
    }

    /// <summary>
    /// Builds the cache key for a returned cell from its members. Each member contributes its
    /// element's UniqueName when present, else its own UniqueName, and the sandbox Base member is
    /// left out, so a sandboxed result gets the same key as the tuple that asked for it.
    /// </summary>
    private string AddCachedCubeValue(string cubeName, List<IMember>? members, bool isError, object? value,
        Dictionary<string, string>? subsetMunMappings)
    {
        var tupleArgs = members
            .Where(x => x.Element?.UniqueName != "[Sandboxes].[Sandboxes].[Base]")
            .Select(x => x.Element?.UniqueName ?? x.UniqueName).ToList();

        if (subsetMunMappings != null)
        {
            for (var i = 0; i < tupleArgs.Count; i++)
            {
                // A name that is a mapping key is replaced by its mapped value and other names
                // stay; e.g. with mapping {A→B}, members [A, C] give key parts [B, C].
                if (subsetMunMappings.ContainsKey(tupleArgs[i]))
                {
                    tupleArgs[i] = subsetMunMappings[tupleArgs[i]];
                }
            }
        }

        var key = Tm1Tuple.CreateTupleKey(cubeName, tupleArgs);

        // An error cell with any string-typed element among its members keeps its value instead of
        // becoming "#N/A".
        if (isError)
        {
            if (members.Any(x => x.Element?.Type == ElementType.String))
            {
                isError = false;
            }
        }

        // TryAdd leaves an existing entry untouched, so the first value stored for a cell is kept
        // for the life of the provider.
        var cachedValue = isError ? "#N/A" : value;
        _cubeValueCache.TryAdd(key, cachedValue);
        return key;
    }

    /// <inheritdoc />
    public object? GetCubeValue(string cubeName, Tm1Tuple tuple)
    {
        // Unlike GetMultipleCubeValues, a missing cube throws here instead of becoming a per-tuple
        // result.
        var cube = GetCubeFromCache(cubeName);

        if (cube == null)
        {
            throw new InvalidCubeException(cubeName);
        }

        // Read failures do not throw here: the Result may be an exception object, which is
        // returned as the value.
        GetCubeValueFromCacheOrServer(cube, tuple);
        return tuple.Result;

    }

    /// <summary>
    /// Not wrapped in ExecuteWithRetry, so a lost session fails at once, as an ArgumentException
    /// that carries the original exception.
    /// </summary>
    public List<User> GetUserList()
    {
        try
        {
            return _server.GetAllUsers();
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"Failed to get all users. " + ex.Message, ex);
        }
    }
    /// <summary>
    /// Posts the updates as a JSON array to the cube's tm1.Update action; the cube name goes into
    /// the URL exactly as given.
    /// </summary>
    private void CallUpdate(
        string cubeName,
        List<TupleUpdate> tupleUpdates)
    {

        var json = JsonConvert.SerializeObject(tupleUpdates);
        var content = new StringContent(json);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        var url = "Cubes('" + cubeName + "')/tm1.Update";
        var jsonResponse = ExecuteWithRetry(_server, () => _server.ExecutePostCommand(url, content));

        // A non-success status throws with the response body as the message, which is read
        // synchronously through Result.
        if (!jsonResponse.IsSuccessStatusCode)
            throw new Exception(jsonResponse.Content.ReadAsStringAsync().Result);
    }

    /// <inheritdoc />
    public Element GetElementByName(string dimension, string elementName)
    {
        // Looks the element up in the "all" subset, which makes the thrown exceptions use the
        // short dimension-and-element form. A failed lookup stores null under the requested name;
        // the next request finds that entry, gets null and throws without a server call.
        var subsetName = "all";

        // An empty name is rejected before any cache or server access.
        if (string.IsNullOrEmpty(elementName))
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName);

        var cachedElement = IsElementInCache(dimension, elementName);
        Element element = null;
        if (cachedElement)
        {
            element = GetElementFromCache(dimension, elementName);
            if (element != null)
                return element;

            // GenerateAndThrowInvalidElementException throws on every path, so control never
            // passes this call.
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName);
        }

        AddCall("GetElementByName");
        try
        {
            element = ExecuteWithRetry(_server,
                () =>
                    _server.GetSubsetElementByElementName(dimension, subsetName, elementName, true, true) as Element);
        }
        catch(RESTResponseException e)
        {
            // A REST error is cached as a miss, then rethrown as InvalidElementException with the
            // REST error as inner exception.
            AddElementToCache(dimension, null, elementName);
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName, e);
        }

        // Caches a found element under both its own name and the requested name, so a later alias
        // lookup returns the same object.
        AddElementToCache(dimension, element, elementName);
        if (element == null)
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName);

        return element;
    }

    /// <inheritdoc />
    public Element GetElementByName(string dimension, string hierarchy, string elementName)
    {
        // Same flow as the dimension-only overload, but cached under "hierarchy|name" in the
        // hierarchy cache; only exact keys count as hits, with no scan for a matching Name or
        // UniqueName.
        var subsetName = "all";

        if (string.IsNullOrEmpty(elementName))
            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName);

        var cachedElement = IsElementInCache(dimension, hierarchy, elementName);
        Element element = null;
        if (cachedElement)
        {
            element = GetElementFromCache(dimension, hierarchy, elementName);
            if (element != null)
                return element;

            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName);
        }

        AddCall("GetElementByName");
        try
        {
            element = ExecuteWithRetry(_server,
                () =>
                    _server.GetSubsetElementByElementName(dimension, hierarchy, subsetName, elementName, true,
                        true) as Element);
        }
        catch (RESTResponseException e)
        {
            AddElementToCache(dimension, hierarchy, null, elementName);
            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName, e);
        }


        AddElementToCache(dimension, hierarchy, element, elementName);
        if (element == null)
            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName);


        return element;
    }

    /// <inheritdoc />
    public Element GetElementByIndex(string dimension, string subset, int index, bool preferPublic)
    {
        // An empty or null subset becomes "all" for the server call and for the cache writes.
        var subsetName = string.IsNullOrEmpty(subset) ? "all" : subset;
        var cachedElement = IsElementInCache(dimension, subset, index);
        Element element = null;
        if (cachedElement)
        {
            element = GetElementFromCacheByIndex(dimension, subset, index);
            if (element != null)
                return element;

            GenerateAndThrowInvalidElementException(dimension, subset, index);
        }

        AddCall("GetElementByIndex");
        try
        {
            element = ExecuteWithRetry(_server,
                () =>
                    _server.GetSubsetElementByElementIndex(dimension, subsetName, index, true,
                        !preferPublic) as Element);
        }
        catch (RESTResponseException e)
        {
            AddElementToCache(dimension, subsetName, index, element, element?.Name);
            GenerateAndThrowInvalidElementException(dimension, subsetName, index, e);
        }

        // The index map stores only the element's name, and later index hits resolve it through
        // the dimension's element cache. A null element stores a null name, which makes a later
        // cached lookup throw.
        AddElementToCache(dimension, subsetName, index, element, element?.Name);
        if (element == null)
            GenerateAndThrowInvalidElementException(dimension, subsetName, index);


        return element;
    }

    /// <summary>
    /// Picks the exception shape: the "all" subset gives the plain dimension-and-element form, a
    /// named subset adds the subset name, and a given REST error becomes the inner exception. Every
    /// path throws.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string subset, string element, Exception exception = null)
    {

        if (subset == "all")
        {

            if (exception != null)
            {
                throw new InvalidElementException(dimension, element, exception);
            }

            throw new InvalidElementException(dimension, element);
        }


        if (exception != null)
        {
            throw new InvalidElementException("dimension", dimension, subset, element, exception);
        }

        throw new InvalidElementException("dimension", dimension, subset, element);
    }

    /// <summary>
    /// Same choice as the dimension overload, with the hierarchy added to each exception form.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string hierarchy , string subset,
        string element, Exception exception = null)
    {
        if (subset == "all")
        {
            if (exception != null)
            {
                throw new InvalidElementException(dimension, hierarchy, element, exception);
            }

            throw new InvalidElementException(dimension, hierarchy, element);
        }

        if (exception != null)
            throw new InvalidElementException("dimension", dimension, hierarchy, subset, element, exception);

        throw new InvalidElementException("dimension", dimension, hierarchy, subset, element);
    }

    /// <summary>
    /// Index variant of the same choice; the "all" form carries the dimension and index, and the
    /// named-subset form also carries the subset.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string subset, int index, Exception exception = null)
    {
        if (subset == "all")
        {
            if (exception != null)
                throw new InvalidElementException("dimension", dimension, index, exception);

            throw new InvalidElementException("dimension", dimension, index);
        }

        if (exception != null)
            throw new InvalidElementException("dimension", dimension, subset, index, exception);

        throw new InvalidElementException("dimension", dimension, subset, index);
    }

    /// <inheritdoc />
    public IAttributeDefinition? GetElementAttributeDefinitions(
        string dimension,
        string attribute)
    {
        return GetElementAttributeDefinitionsFromCache(dimension, attribute);
    }

    /// <inheritdoc />
    public int GetDimensionElementCount(string dimension)
    {
        // Calls DIMSIZ directly, with no retry and no cache, so every call reaches the server.
        AddCall("GetDimensionElementCount");
        return _server.DIMSIZ(dimension);
    }

    /// <inheritdoc />
    public List<Element> GetDimensionElements(string dimension)
    {
        return GetSubsetElements(dimension, null, false);
    }

    /// <inheritdoc />
    public int GetSubsetElementCount(string dimension, string subsetName, bool preferPublic)
    {
        var dimensionObject = GetDimensionByName(dimension);
        if (dimensionObject == null)
            return 0;


        AddCall("GetSubsetElementCount");
        // The count comes from cached subset info, so later changes to the subset on the server do
        // not show here; a missing subset throws InvalidSubsetException from the cache lookup.
        var subset = GetSubsetInfo(dimension, subsetName, preferPublic);

        return subset?.ElementCount ?? 0;

    }

    /// <inheritdoc />
    public List<Element> GetSubsetElements(string dimension, string subsetName, bool preferPublic)
    {
        var elementsList = new List<Element>();
        var subset = GetSubsetInfoFromCache(dimension, subsetName, preferPublic);

        if (subset == null)
            return elementsList;

        AddCall("GetSubsetElements");
        // The subset's own type picks the TM1SUBSETTOSET scope, and the dimension name is also
        // used as the hierarchy; e.g. dimension Region with public subset Top gives
        // TM1SUBSETTOSET([Region].[Region], "Top", "public").
        var subsetHierarchyName = subset.Type == SubsetType.Private ? "private" : "public";
        var expression =
            $"TM1SUBSETTOSET([{dimension}].[{dimension}], \"{subsetName}\", \"{subsetHierarchyName}\")";

        elementsList = ExecuteWithRetry(_server, () => _server.GetSubsetElements(dimension, dimension, expression, false)
            .ConvertAll(o => (Element)o));

        return elementsList;
    }

    /// <inheritdoc />
    public List<string> GetSubsetElementNamesByMdx(string dimension, string mdx, string alias = default,  bool expandAbove = false)
    {
        // Not cached: each call runs the MDX on the server, passing alias and expandAbove through
        // unchanged.
        AddCall("GetSubsetElementNamesByMdx");
        return ExecuteWithRetry(_server,
            () => _server.GetSubsetElementList(dimension, dimension, mdx, alias,
                expandAbove));
    }

    /// <inheritdoc />
    public Dimension? GetCubeDimensionByIndex(string cube, int index)
    {
        //convert to zero based index
        var zeroBasedIndex = index - 1;

        // Index 1 is the first dimension after a leading Sandboxes dimension has been removed;
        // e.g. for Sandboxes, Version, Account, index 1 gives Version.
        var dimensionList = GetCubeDimensionListFromCache(cube);
        var dimensionName = dimensionList?[zeroBasedIndex];

        return GetDimensionByName(dimensionName);
    }

    /// <inheritdoc />
    public Dimension? GetDimensionByName(string name)
    {
        // The lock covers the server call as well, so the same dimension is never fetched twice at
        // once, though lookups of different dimensions also wait. A null from the server is cached
        // as null and throws InvalidDimensionException now and on every later call.
        lock (_dimensionCache)
        {
            if (_dimensionCache.ContainsKey(name) && _dimensionCache[name] == null)
            {
                throw new InvalidDimensionException(name);
            }
            if (_dimensionCache.ContainsKey(name))
            {
                return _dimensionCache[name];
            }

            AddCall("GetDimensionByName");
            var dimension =
                ExecuteWithRetry(_server, () => _server.Dimensions[name]);

            if (dimension == null)
            {
                _dimensionCache[name] = null;
                throw new InvalidDimensionException(name);
            }
            _dimensionCache[name] = dimension;
            return _dimensionCache[name];
        }
    }

    /// <inheritdoc />
    public User ActiveSession()
    {
        // Reads the session user directly, with no retry; the as cast gives null when the
        // session's user is not a User.
        return _server.ActiveSession.User as User;
    }

    /// <inheritdoc />
    public List<string>? GetCubeDimensionList(string cube)
    {
        return GetCubeDimensionListFromCache(cube);
    }

    /// <inheritdoc />
    public Axis GetAxisTuplesForMdxSubset(string mdxSubsetQuery, string dimensionName, bool expandAbove = false)
    {
        // Not cached; any failure, including a final one after the retries, is wrapped with the
        // MDX text in the message.
        AddCall("GetAxisTuples");
        try
        {
            return ExecuteWithRetry(_server,
                () => _server.GetAxisSetFromMdxQuery(mdxSubsetQuery, dimensionName, dimensionName, expandAbove));
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to create get axis tuples for: {mdxSubsetQuery}", ex);
        }
    }

    /// <summary>
    /// Every cell of the cellset is cached under its mapped key, as in the crosstab path of
    /// GetMultipleCubeValues, but the cellset is returned to the caller instead of being deleted
    /// here.
    /// </summary>
    public Cellset GetCellset(
        string cubeName,
        string query,
        Dictionary<string, string>? subsetMunMappings)
    {
        AddCall("GetCellset");
        try
        {
            // UseStreamingParser comes from the stored connection's metadata and defaults to true.
            var cellset = ExecuteWithRetry(_server,
                () => _server.Cellsets.AddCellset(query,
                    true,
                    new CellRequestOptions() { UseStreamingParser = StoredConnection.GetMetadataProperty("UseStreamingParser", true) }));
            foreach (var cell in cellset.Cells)
            {
                var cacheKey = AddCachedCubeValue(cubeName, cell.Members, cell.IsError,
                    cell.Value, subsetMunMappings);
            }
            return cellset;
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to create cellset for: {query}", ex);
        }
    }



    /// <inheritdoc />
    public int GetDimensionLevelCount(string dimension)
    {
        AddCall("GetDimensionLevelCount");
        // Asks the server for the level count on every call; nothing is cached.
        return ExecuteWithRetry(_server, () => _server.DNLEV(dimension));
    }

    public ISubset? GetSubsetInfo(string dimension, string subset, bool preferPublic)
    {
        return GetSubsetInfoFromCache(dimension, subset, preferPublic);
    }

    public async Task<List<ApplicationFolder>> GetApplicationFolderSubfolders(string path)
    {
        AddCall("GetApplicationFolders");
        // Starts empty and is replaced inside the retry lambda, so the list from the successful
        // attempt is returned; if every attempt fails the exception propagates.
        var folders = new List<ApplicationFolder>(0);
        await ExecuteWithRetryAsync(_server, async () =>
        {
            var applicationFolders = await _server.GetApplicationFolders(path, false);
            folders = applicationFolders;
        });
        return folders;
    }

    public async Task<List<ApplicationDocument>> GetApplicationFolderDocuments(string path)
    {
        AddCall("GetApplicationDocuments");
        var documents = new List<ApplicationDocument>(0);
        await ExecuteWithRetryAsync(_server, async () =>
        {
            var applicationDocuments = await _server.GetApplicationDocuments(path, false);
            documents = applicationDocuments;
        });
        return documents;
    }

    public async Task<ApplicationDocument> GetApplicationDocumentDetails(string pathToDocument)
    {
        AddCall("GetApplicationDocument");
        // Application document calls are counted and retried like other server calls; the
        // application folder caches are not read here.
        return await ExecuteWithRetryAsync(_server, async () =>
            await _server.GetApplicationDocument(pathToDocument, false));
    }


    public async Task<Stream> GetApplicationDocumentContent(string pathToDocument)
    {
        AddCall("GetApplicationDocumentContent");
        return await ExecuteWithRetryAsync(_server, async () =>
            await _server.GetApplicationDocumentContent(pathToDocument, false));
    }

    public async Task DeleteApplicationFolderContent(string pathToContent)
    {
        AddCall("DeleteApplicationFolderContent");
        await ExecuteWithRetryAsync(_server, async () =>
        {
            await _server.DeleteApplicationFolder(pathToContent);
        });
    }



    public Task<ApplicationFolder> RenameApplicationFolder(string pathToFolder, string newName)
    {
        throw new NotImplementedException();
    }

    public Task<ApplicationDocument> RenameApplicationDocument(string pathToDocument, string newName)
    {
        throw new NotImplementedException();
    }

    public Task<ApplicationFolder> AddApplicationFolder(string parentFolder, string name)
    {
        throw new NotImplementedException();
    }

    private void AddCall(string callName)
    {
        // Interlocked.Increment works on the lambda's own copy of v, so it amounts to v + 1;
        // AddOrUpdate reruns the delegate if another thread changed the entry meanwhile. The first
        // call for a name stores 1.
        CallCounter.AddOrUpdate(callName, 1, (k, v) => Interlocked.Increment(ref v));
    }

    private List<string>? GetCubeDimensionListFromCache(string cubeName)
    {
        lock (_dimListCache)
        {
            // The key is the name as given, while server calls use the name after the colon, so
            // "x:Sales" and "Sales" get separate entries but ask about the same cube.
            var key = cubeName;
            if (_dimListCache.ContainsKey(key))
            {
                if (_dimListCache[key] == null)
                {
                    throw new InvalidCubeException(cubeName);
                }
                return _dimListCache[key];
            }

            // Existence is checked first, so a missing cube is cached as null and throws
            // InvalidCubeException on this call and every later one.
            var cubeExists = ExecuteWithRetry(_server, () => _server.Cubes.Exists(GetStrippedCubeName(cubeName)));
            if (!cubeExists)
            {
                _dimListCache[cubeName] = null;
                throw new InvalidCubeException(cubeName);
            }

            AddCall("GetCubeDimensionList");
            var cubeDimensions =
                ExecuteWithRetry(_server, () => _server.GetCubeDimensionList(GetStrippedCubeName(cubeName)));

            // A cube without dimensions throws but is not cached, so the next call asks the server
            // again.
            if (cubeDimensions.Any() == false)
            {
                throw new Exception($"Cube '{cubeName}' does not have any dimensions");
            }

            // Only a leading Sandboxes dimension is removed; the flag set here makes value reads
            // put the Base member back in front.
            if (cubeDimensions[0] == "Sandboxes")
            {
                cubeDimensions.RemoveAt(0);
                _hasSandbox = true;
            }

            _dimListCache[key] = cubeDimensions;
            return _dimListCache[key];
        }
    }


    /// <summary>
    /// Returns true both for a cache hit and for a tuple that is not ready. A tuple that is not
    /// ready gets an exception Result, so callers treat it as answered and never send it to the
    /// server. On a miss, Result is set to null.
    /// </summary>
    private bool TryGetCubeValueFromCache(Tm1Tuple tuple)
    {
        if (tuple.IsReady == false)
        {
            tuple.Result = new Exception($"Cube value error. Incorrect number of arguments for DBR");
            return true;
        }

        var cachedResult = _cubeValueCache.TryGetValue(tuple.QualifiedKey, out var result);
        tuple.Result = result;
        return cachedResult;
    }

    /// <summary>
    /// Single-cell read. A failure becomes an ArgumentException value that is cached and set as
    /// Result, so the same cell is not asked again and callers see the error as the cell's value.
    /// </summary>
    private void GetCubeValueFromCacheOrServer(Cube cube, Tm1Tuple tuple)
    {
        try
        {
            if (TryGetCubeValueFromCache(tuple))
            {
                return;
            }

            object? value = null;
            try
            {
                AddCall("GetCubeValue");
                var tupleArgs = tuple.Members.ToList<ICellTupleItem>();
                if (_hasSandbox)
                {
                    //inject sandbox member
                    tupleArgs.Insert(0, new CellMemberTupleItem("Base"));
                }

                // While the shared flag is set, the cached error text ends in "Not Logged In"
                // instead of a server message.
                if (_failingWithRestNotLoggedInException)
                {
                    value = new ArgumentException("The specified cell could not be retrieved: " +
                                                  string.Join(", ", tuple.Members.Select(x => x.Name)) +
                                                  ". Not Logged In");
                }
                else
                {
                    value = ExecuteWithRetry(_server,
                        () => cube.GetValue(tupleArgs, true).Value);
                }
            }
            catch (Exception ex)
            {
                value = new ArgumentException("The specified cell could not be retrieved: " +
                                              string.Join(", ", tuple.Members.Select(x => x.Name)) + ". " + ex.Message);
            }

            _cubeValueCache.TryAdd(tuple.QualifiedKey, value);
            tuple.Result = value;
        }
        catch (Exception ex)
        {
            // Anything that escapes the inner handling is set as the Result but is not cached.
            tuple.Result = ex;
        }
    }

    private string GetStrippedCubeName(string cubeName)
    {
        // Keeps the part after the first colon, e.g. "srv:Sales" gives "Sales" and "a:b:c" gives
        // "b"; a name without a colon passes through unchanged.
        if (cubeName.Contains(":"))
        {
            return cubeName.Split(':')?[1] ?? "";
        }

        return cubeName;
    }

    private T ExecuteWithRetry<T>(IServer server, Func<T> doWork)
    {
        // Only RESTNotLoggedInException, UnauthorizedAccessException and InvalidOperationException
        // are retried, and other exceptions propagate at once. maxAttempts is tested before it is
        // decremented, so failures at counts 3, 2 and 1 each wait and reconnect, and the failure
        // at 0 rethrows: up to four runs of doWork and about 30 seconds of waiting.
        var maxAttempts = 3;

        T result;
        while (true)
            try
            {
                result = doWork();
                _failingWithRestNotLoggedInException = false;
                break;
            }
            catch (Exception e)
                when (e is RESTNotLoggedInException || e is UnauthorizedAccessException ||
                      e is InvalidOperationException)
            {
                // When the retries run out, the flag is set before rethrowing. From then on
                // GetCubeValueFromCacheOrServer stores a "Not Logged In" error for each single
                // cell and makes no server call, until a later success or retry in any call clears
                // the flag again.
                if (maxAttempts-- <= 0)
                {
                    _failingWithRestNotLoggedInException = true;
                    throw;
                }

                // Thread.Sleep blocks the calling thread for 10 seconds, including a parallel
                // batch thread.
                Thread.Sleep(10000);
                // A failed reconnect is ignored; the next attempt shows whether the session is
                // back.
                try
                {
                    server.Reconnect();
                }
                catch (Exception)
                {
                }

                _failingWithRestNotLoggedInException = false;
            }

        return result;
    }

    /// <summary>
    /// ExecuteWithRetry for async work: the task is awaited inside the retry, so a lost session
    /// that faults the task is retried the same way.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(IServer server, Func<Task<T>> doWork)
    {
        // Same count as the synchronous version, so up to four attempts with three 10-second
        // waits, but Task.Delay frees the thread while waiting.
        var maxAttempts = 3;
        while (true)
            try
            {
                var result = await doWork();
                _failingWithRestNotLoggedInException = false;
                return result;
            }
            catch (Exception e)
                when (e is RESTNotLoggedInException || e is UnauthorizedAccessException ||
                      e is InvalidOperationException)
            {
                if (maxAttempts-- <= 0)
                {
                    _failingWithRestNotLoggedInException = true;
                    throw;
                }

                await Task.Delay(10000);
                try
                {
                    server.Reconnect();
                }
                catch (Exception)
                {
                }

                _failingWithRestNotLoggedInException = false;
            }
    }

    /// <summary>
    /// Adapts async work without a result to the generic version by returning 0.
    /// </summary>
    private Task ExecuteWithRetryAsync(IServer server, Func<Task> doWork) =>
        ExecuteWithRetryAsync(server, async () => { await doWork(); return 0; });

    /// <inheritdoc />
    public Element GetElementChildByIndex(
        string dimension,
        string elementName,
        int index)
    {
        //convert to zero based index
        var zeroBasedIndex = index - 1;

        // The index is 1-based: with three children, index 3 gives the last one, and index 0 or 4
        // falls through to the exception below. Children come from the cached edge list, and each
        // child element is then looked up through GetElementByName and its cache.
        var childNodes = GetChildElementsFromCache(dimension, elementName);
        if (childNodes != null && zeroBasedIndex >= 0 && zeroBasedIndex < childNodes.Count)
        {
            var element = GetElementByName(dimension, childNodes[zeroBasedIndex].ChildName);
            if (element != null)
                return element;
            
            GenerateAndThrowInvalidElementException(dimension, "all", childNodes[zeroBasedIndex].ChildName);
        }

        throw new InvalidElementException($"Unable to retrieve children for [{dimension}].[{dimension}].[{elementName}].");

    }

    /// <inheritdoc />
    public int GetElementChildCount(string dimension, string elementName)
    {
        var edges = GetChildElementsFromCache(dimension, elementName);
        if (edges != null)
        {
            return edges.Count;
        }

        throw new InvalidElementException($"Unable to retrieve children for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <inheritdoc />
    public int GetElementWeight(string dimension, string parentElementName, string childElementName)
    {
        // A parent with an empty child list gives weight 0 rather than an error.
        var edges = GetChildElementsFromCache(dimension, parentElementName);
        if (edges == null)
            throw new InvalidElementException($"Unable to retrieve children for [{dimension}].[{dimension}].[{parentElementName}].");
        if (edges.Count == 0)
            return 0;

        foreach (var edge in edges)
        {
            var child = GetElementByName(dimension, edge.ChildName);
            // A child matches by its name or by any attribute value equal to the given name, so an
            // alias works; the weight of the first matching edge is returned.
            if (child.Name == childElementName || child.AttributeValues.ContainsValue(childElementName))
                return (int)edge.Weight;
        }

        throw new InvalidElementException($"Unable to load weight for element [{dimension}].[{childElementName}] with parent [{dimension}].[{parentElementName}]");
    }

    /// <inheritdoc />
    public bool IsChildOfElement(string dimension, string childElementName, string parentElementName)
    {
        // Asks the server on every call; not cached and not counted in CallCounter.
        return ExecuteWithRetry(_server,
            () => _server.Dimensions.MemberExistsAsChild(dimension, childElementName, parentElementName));
    }


    /// <inheritdoc />
    public Element GetElementParentByIndex(
        string dimension,
        string elementName,
        int index)
    {
        //convert to zero based index
        var zeroBasedIndex = index - 1;

        // Same 1-based rule as GetElementChildByIndex, applied to the cached parent edges.
        var parentNodes = GetParentElementsFromCache(dimension, elementName);
        if (parentNodes != null && zeroBasedIndex >= 0 && zeroBasedIndex < parentNodes.Count)
        {
            var element = GetElementByName(dimension, parentNodes[zeroBasedIndex].ParentName);
            if(element != null)
                return element;

            GenerateAndThrowInvalidElementException(dimension, "all", parentNodes[zeroBasedIndex].ParentName);
        }

        throw new InvalidElementException($"Unable to retrieve parents for [{dimension}].[{dimension}].[{elementName}].");

    }

    /// <inheritdoc />
    public int GetElementParentCount(string dimension, string elementName)
    {
        var edges = GetParentElementsFromCache(dimension, elementName);
        if (edges != null)
        {
            return edges.Count;
        }

        throw new InvalidElementException($"Unable to retrieve parents for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <summary>
    /// Gets a cube by name, or null when the server has no such cube.
    /// </summary>
    /// <param name="cubeName"></param>
    /// <returns></returns>
    private Cube? GetCubeFromCache(string cubeName)
    {
        // A null from the server is not cached, so each request for a missing cube asks again and
        // is counted as GetCube.
        lock (_cubeCache)
        {
            var key = cubeName;
            if (_cubeCache.ContainsKey(key))
            {
                return _cubeCache[key];
            }

            AddCall("GetCube");
            var cube =
                ExecuteWithRetry(_server, () => _server.Cubes[GetStrippedCubeName(cubeName)]);

            if (cube == null)
            {
                return null;
            }

            _cubeCache[key] = cube;
            return _cubeCache[key];
        }
    }

    /// <summary>
    /// Gets information about a subset by name. Throws <see cref="InvalidSubsetException"/> if the subset doesn't exist.
    /// </summary>
    /// <param name="dimension">Dimension name.</param>
    /// <param name="subset">Subset name.</param>
    /// <param name="preferPublic">If <c>true</c>, the private subset is returned when it exists, otherwise the public one. If <c>false</c>, the public subset is returned when it exists, otherwise the private one.</param>
    private ISubset? GetSubsetInfoFromCache(string dimension, string subset, bool preferPublic)
    {
        // The key leaves out preferPublic, so whichever subset the first call picks, private or
        // public, is returned to later calls with either preference.
        lock (_subsetInfoCache)
        {
            var key = dimension + "|" + subset;
            if (_subsetInfoCache.ContainsKey(key) && _subsetInfoCache[key] == null)
            {
                throw new InvalidSubsetException(dimension, subset);
            }

            if (_subsetInfoCache.ContainsKey(key))
            {
                return _subsetInfoCache[key];
            }

            AddCall("GetSubsetInfoFromCache");
            // GetDimensionByName takes its own lock inside this one and throws for an unknown
            // dimension before any subset call is made.
            var dimensionObj = GetDimensionByName(dimension);
            var subsetInfo = ExecuteWithRetry(_server, () =>
            {
                // Both existence checks and info reads run inside one retry, so a lost session
                // repeats all of them.
                var publicSubset = _server.Dimensions.SubsetExists(dimensionObj.Name, dimensionObj.Name, subset, false) ? _server.Dimensions.GetSubsetInfo(dimensionObj.Name, dimensionObj.Name, subset, false) : null;
                var privateSubset = _server.Dimensions.SubsetExists(dimensionObj.Name, dimensionObj.Name, subset, true) ? _server.Dimensions.GetSubsetInfo(dimensionObj.Name, dimensionObj.Name, subset, true) : null;

                if (!preferPublic) return publicSubset ?? privateSubset;
                else return privateSubset ?? publicSubset;
            });
            if (subsetInfo == null)
            {
                _subsetInfoCache[key] = null;
                throw new InvalidSubsetException(dimensionObj.Name, subset);
            }
            _subsetInfoCache[key] = subsetInfo;
            return _subsetInfoCache[key];
        }
    }


    /// <summary>
    /// Returns information on the attribute/attribute.
    /// </summary>
    /// <param name="dimension">Dimension name.</param>
    /// <param name="attribute">Attribute name.</param>
    private IAttributeDefinition? GetElementAttributeDefinitionsFromCache(string dimension, string attribute)
    {
        // One server call loads every attribute definition of the dimension and caches each under
        // the dimension's own name plus "|" plus the attribute name. A requested name that is not
        // among them goes into _knownBadAttribute and throws, now and on later calls.
        lock (_elementAttributesCache)
        {
            var key = dimension + "|" + attribute;
            if (_elementAttributesCache.ContainsKey(key))
            {
                return _elementAttributesCache[key];
            }

            if (_knownBadAttribute.Contains(key))
            {
                throw new InvalidAttributeException(dimension, attribute);
            }

            AddCall("GetElementAttributes");
            var dimensionObj = GetDimensionByName(dimension);

            var attributes = ExecuteWithRetry(_server,
                () => _server.Dimensions.GetElementAttributeDefinitions(dimensionObj.Name, null));

            foreach (var attValue in attributes)
            {
                var attKey = dimensionObj.Name + "|" + attValue.Name;
                if (!_elementAttributesCache.ContainsKey(attKey))
                {
                    _elementAttributesCache.Add(attKey, attValue);
                }
            }

            if (!_elementAttributesCache.ContainsKey(key))
            {
                _knownBadAttribute.Add(key);
                throw new InvalidAttributeException(dimensionObj.Name, attribute);
            }

            return _elementAttributesCache[key];
        }
    }

    /// <summary>
    /// The first REST failure stores null and throws InvalidElementException with the REST error
    /// inside. Later calls return that null, and callers such as GetElementChildCount then throw
    /// their own "Unable to retrieve children" exception. Other exception types propagate and leave
    /// no entry.
    /// </summary>
    private List<IEdge> GetChildElementsFromCache(string dimension, string element)
    {
        lock (_getChildElementsCache)
        {
            var key = dimension + "|" + element;
            if (_getChildElementsCache.ContainsKey(key))
            {
                return _getChildElementsCache[key];
            }

            AddCall("GetChildElements");
            try
            {
                var subset = ExecuteWithRetry(_server,
                    () =>
                        _server.Dimensions.GetChildElements(dimension, element));
                _getChildElementsCache[key] = subset;
                return _getChildElementsCache[key];

            }
            catch (RESTResponseException e)
            {
                _getChildElementsCache[key] = null;
                throw new InvalidElementException($"Unable to retrieve children for [{dimension}].[{dimension}].[{element}].", e);
            }
        }
    }


    /// <summary>
    /// Mirrors GetChildElementsFromCache for parent edges, including the null entry kept after a
    /// REST failure.
    /// </summary>
    private List<IEdge> GetParentElementsFromCache(string dimension, string element)
    {
        lock (_getParentElementsCache)
        {
            var key = dimension + "|" + element;
            if (_getParentElementsCache.ContainsKey(key))
            {
                return _getParentElementsCache[key];
            }

            AddCall("GetParentElements");
            try
            {
                var subset = ExecuteWithRetry(_server,
                    () =>
                        _server.Dimensions.GetParentElements(dimension, element));
                _getParentElementsCache[key] = subset;

                return _getParentElementsCache[key];

            }
            catch (RESTResponseException ex)
            {
                _getParentElementsCache[key] = null;
                throw new InvalidElementException($"Unable to retrieve parents for [{dimension}].[{dimension}].[{element}].", ex);
            }
        }
    }

    private bool IsElementInCache(string dimensionName, string subset, int index)
    {
        // Looks up the dimension's index map, where entries are keyed "subset|index".
        if (_elementIndexMapCache.TryGetValue(dimensionName, out var indexMap))
        {
            return indexMap.ContainsKey($"{subset}|{index}");
        }

        return false;
    }

    private Element GetElementFromCacheByIndex(string dimensionName, string subset, int index)
    {
        if (_elementIndexMapCache.TryGetValue(dimensionName, out var indexMap))
        {
            if (indexMap.TryGetValue($"{subset}|{index}", out var elementName) && elementName != null)
            {
                return GetElementFromCache(dimensionName, elementName);
            }
        }

        return null;
    }

    private bool IsElementInCache(string dimensionName, string elementName)
    {
        if (_elementCache.TryGetValue(dimensionName, out var elementDictionary))
        {
            if (elementDictionary.ContainsKey(elementName))
            {
                return true;
            }

            // After the exact key, scans the cached elements for a matching Name or UniqueName;
            // the scan is linear in the dimension's cached entries. A key stored as a miss also
            // counts as present.
            return elementDictionary.Values.Any(x=>x?.Name == elementName || x?.UniqueName == elementName);
        }

        return false;
    }

    private bool IsElementInCache(string dimensionName, string hierarchy, string elementName)
    {
        if (_hierarchyElementCache.TryGetValue(dimensionName, out var elementDictionary))
        {
            var key = hierarchy + "|" + elementName;
            if (elementDictionary.ContainsKey(key))
            {
                return true;
            }
        }

        return false;
    }

    private Element GetElementFromCache(string dimensionName, string elementName)
    {
        if (_elementCache.TryGetValue(dimensionName, out var elementDictionary))
        {
            if (elementDictionary.TryGetValue(elementName, out var element))
            {
                return element;
            }

            // Same lookup order as IsElementInCache; a key stored as a miss returns null, which
            // callers turn into an exception.
            return elementDictionary.Values.FirstOrDefault(x=>x?.Name == elementName || x?.UniqueName == elementName);

        }

        return null;
    }

    private Element GetElementFromCache(string dimensionName, string hierarchy, string elementName)
    {
        if (_hierarchyElementCache.TryGetValue(dimensionName, out var elementDictionary))
        {
            var key = hierarchy + "|" + elementName;
            if (elementDictionary.TryGetValue(key, out var element))
            {
                return element;
            }
        }

        return null;
    }

    private void AddElementToCache(string dimension, Element element, string aliasName)
    {
        // GetOrAdd creates the per-dimension map on first use. TryAdd keeps existing entries, so a
        // name first stored as null stays null even if the element is later found under another
        // name.
        var elementDictionary = _elementCache.GetOrAdd(dimension,
            (x) => new ConcurrentDictionary<string, Element>(new CaseAndSpaceInsensitiveComparer()));

        if (element != null)
        {
            elementDictionary.TryAdd(element.Name, element);
        }

        if (!string.IsNullOrWhiteSpace(aliasName))
        {
            // The requested name is stored even when element is null; that null entry is how
            // misses are remembered.
            elementDictionary.TryAdd(aliasName, element);
        }
    }

    private void AddElementToCache(string dimension, string hierarchy, Element element, string aliasName)
    {
        // Same as the dimension overload, but keys carry a "hierarchy|" prefix.
        var elementDictionary = _hierarchyElementCache.GetOrAdd(dimension,
            (x) => new ConcurrentDictionary<string, Element>(new CaseAndSpaceInsensitiveComparer()));

        if (element != null)
        {
            elementDictionary.TryAdd(hierarchy + "|" + element.Name, element);
        }

        if (!string.IsNullOrWhiteSpace(aliasName))
        {
            elementDictionary.TryAdd(hierarchy + "|" + aliasName, element);
        }
    }

    private void AddElementToCache(string dimension, string subset, int elemIndex, Element element, string aliasName)
    {
        // Caches the element by name and alias first, then records which name sits at this subset
        // index.
        AddElementToCache(dimension, element, aliasName);
        var indexKey = $"{subset}|{elemIndex}";

        var elementIndexMap = _elementIndexMapCache.GetOrAdd(dimension,
            (x) => new ConcurrentDictionary<string, string>(new CaseAndSpaceInsensitiveComparer()));
        elementIndexMap.TryAdd(indexKey, element?.Name);
    }
    private bool IsAppFolderInCache(string folderPath)
    {
        return _appFolderFolders.TryGetValue(folderPath, out var folderContent);
    }

    private bool IsAppFolderSubfolderInCache(string parentPath, string folderName)
    {
        return _appFolderFolders.TryGetValue(parentPath, out var folderContent) &&
               folderContent.ContainsKey(folderName);
    }

    private bool IsAppFolderDocumentInCache(string parentPath, string documentName)
    {
        return _appFolderDocuments.TryGetValue(parentPath, out var folderContent) &&
               folderContent.ContainsKey(documentName);
    }


    private ConcurrentDictionary<string, ApplicationFolder> GetSubfoldersFromAppFolderCache(string folderPath)
    {
        return _appFolderFolders.TryGetValue(folderPath, out var folderContent) ? folderContent : null;
    }

    private ConcurrentDictionary<string, ApplicationDocument> GetDocumentsFromAppFolderCache(string folderPath)
    {
        return _appFolderDocuments.TryGetValue(folderPath, out var folderContent) ? folderContent : null;

    }

    private ApplicationFolder GetSubfolderFromAppFolderCache(string parentPath, string folderName)
    {
        return _appFolderFolders.TryGetValue(parentPath, out var folderContent) && folderContent.TryGetValue(folderName, out var folder) ? folder : null;
    }

    private ApplicationDocument GetDocumentFromAppFolderCache(string parentPath, string documentName)
    {
        return _appFolderDocuments.TryGetValue(parentPath, out var folderContent) && folderContent.TryGetValue(documentName, out var doc) ? doc : null;
    }

    private void AddSubfolderToAppFolderCache(string parentPath, ApplicationFolder appFolder)
    {
        // Creates the parent's map on first use; an existing entry with the same folder name is
        // kept.
        var threadSafeSubfolder = this._appFolderFolders.GetOrAdd(parentPath, (x) => new ConcurrentDictionary<string, ApplicationFolder>());
        threadSafeSubfolder.TryAdd(appFolder.Name, appFolder);
    }

    private void AddDocumentToAppFolderCache(string parentPath, ApplicationDocument appDocument)
    {
        var cacheKey = parentPath;
        // Same pattern for documents: the map is created per folder path, and an existing entry
        // with the same name is kept.
        var threadSafeSubfolder = this._appFolderDocuments.GetOrAdd(cacheKey, (x) => new ConcurrentDictionary<string, ApplicationDocument>());

        threadSafeSubfolder.TryAdd(appDocument.Name, appDocument);
    }

    private void DeleteFolderFromAppFolderCache(string parentPath, string folderName)
    {
        // Removes the folder from its parent's list and drops the lists cached under its own path,
        // parentPath + "/" + folderName; e.g. parent "/A" and folder "B" remove B from "/A" and
        // discard the entries for "/A/B".
        if (IsAppFolderInCache(parentPath))
        {
            ApplicationFolder folder = null;
            GetSubfoldersFromAppFolderCache(parentPath)?.TryRemove(folderName, out folder);

            // get children folders and documents
            if (folder != null)
            {
                var cacheKey = parentPath + "/" + folderName;
                _appFolderFolders.TryRemove(cacheKey, out var folders);
                _appFolderDocuments.TryRemove(cacheKey, out var documents);

                if (folders != null)
                {
                    var subfolders = folders.Values.ToList();
                    foreach (var subfolder in subfolders)
                    {
                        DeleteFolderFromAppFolderCache(cacheKey, subfolder.Name);
                    }
                }
            }
        }
    }

    private void DeleteDocumentFromAppFolderCache(string folderPath, string documentName)
    {
        // Removes one document from its folder's cached list; when it is not cached, nothing
        // happens.
        if (IsAppFolderDocumentInCache(folderPath, documentName))
        {
            if (_appFolderDocuments.TryGetValue(folderPath, out var documentsContent))
            {
                documentsContent.TryRemove(documentName, out _);
            }
        }
    }

    /// <summary>
    /// Collects finished tuples and hands them to the callback in chunks of 2500, passing a copy so
    /// that clearing the buffer leaves the callback's list intact. E.g. 6000 hits give two
    /// callbacks of 2500 from AddHit, then one of 1000 from Finish.
    /// </summary>
    internal class ProcessedTuplesCallbackService
    {
        private readonly Action<List<Tm1Tuple>> _doProcessTuples;
        private List<Tm1Tuple> _processedTuples = new List<Tm1Tuple>();
        private object _lock = new object();

        public ProcessedTuplesCallbackService(Action<List<Tm1Tuple>> doProcessTuples)
        {
            _doProcessTuples = doProcessTuples;
        }

        public void AddHit(Tm1Tuple tuple)
        {
            // The lock also covers the callback, so callbacks never run at the same time and
            // parallel batches wait while one runs.
            lock (_lock)
            {
                _processedTuples.Add(tuple);
                if (_processedTuples.Count >= 2500)
                {
                    _doProcessTuples(_processedTuples.ToList());
                    _processedTuples.Clear();
                }
            }
        }

        public void Finish()
        {
            // Takes no lock and does not clear the buffer; GetMultipleCubeValues calls it once,
            // after all AddHit calls are done.
            if (_processedTuples.Any())
            {
                _doProcessTuples(_processedTuples.ToList());
            }
        }
    }
}
