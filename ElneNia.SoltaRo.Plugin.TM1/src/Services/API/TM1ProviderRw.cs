/*
 * Wraps one connected TM1 REST server (IServer) to read cube values and dimension, element, subset
 * and attribute metadata, to read application folder content and to write single cells through the
 * cube's tm1.Update action. Most metadata lookups go through per-instance dictionaries that
 * compare keys without regard to case or spaces, and several store null after a failed lookup so
 * that a repeat request fails without another server call. Cube values are cached by tuple key.
 * Bulk reads check that cache first, then query the misses in parallel batches, first as MDX
 * crosstabs and then as tuple lists, and finally fall back to single-cell reads. Server calls go
 * through ExecuteWithRetry or ExecuteWithRetryAsync, which reconnect and retry on login-type
 * failures and keep a shared flag that short-circuits single-cell reads after retries run out. A
 * "Base" sandbox member is prepended to value requests only after a dimension list lookup has seen
 * a cube whose first dimension is Sandboxes.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.TM1.REST.Server;
using ElneNia.TM1.REST.Server.Applications;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.Toolkit.Utils;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Formatting = Newtonsoft.Json.Formatting;
using StringContent = System.Net.Http.StringContent;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API;

/// <summary>
/// One instance serves one server connection, and every cache lives on the instance. No method here
/// removes cube, dimension, element or value entries, so changes made on the server after the first
/// lookup are not seen by this instance.
/// </summary>
public class TM1ProviderRw : ITM1ProviderRw
{
    /// <summary>
    /// Read in GetCellset for the "UseStreamingParser" metadata property, which defaults to true.
    /// </summary>
    public TM1StoredConnection StoredConnection { get; }
    /// <summary>
    /// Holds only cubes that were found. GetCubeFromCache returns null for a missing cube without
    /// storing anything, so the next request for that name asks the server again.
    /// </summary>
    private readonly Dictionary<string, Cube> _cubeCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Maps a tuple key to its value. The value is the raw server value, the string "#N/A" for an
    /// error cell, or an exception object for a failed single-cell read. Entries are added with
    /// TryAdd, so the first value stored for a key stays.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _cubeValueCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// A null value records a dimension the server did not return. GetDimensionByName then throws
    /// at once for that name. All access is under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, Dimension> _dimensionCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Keyed by the cube name exactly as callers pass it, which may carry a prefix before a colon.
    /// A null value marks a cube that does not exist. Stored lists never contain a leading
    /// Sandboxes dimension.
    /// </summary>
    private readonly Dictionary<string, List<string>> _dimListCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Keys are "dimension|attribute", where the dimension part is the name returned by the server
    /// object. Filled with every definition of a dimension at once.
    /// </summary>
    private readonly Dictionary<string, IAttributeDefinition> _elementAttributesCache =
        new(new CaseAndSpaceInsensitiveComparer());

    private readonly IServer _server;

    /// <summary>
    /// Maps a parent folder path to its subfolders by name. The outer dictionary uses the default
    /// comparer, so paths match by ordinal, case-sensitive equality, unlike the metadata caches.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationFolder>> _appFolderFolders =
        new ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationFolder>>();

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationDocument>> _appFolderDocuments =
        new ConcurrentDictionary<string, ConcurrentDictionary<string, ApplicationDocument>>();

    /// <summary>
    /// Maps a dimension to an inner map from a requested name (element name, alias or unique name)
    /// to its Element. A null Element marks a name the server could not resolve.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Element>> _elementCache =
        new ConcurrentDictionary<string, ConcurrentDictionary<string, Element>>(
            new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Inner keys are "hierarchy|name". Lookups here only ever use an exact key match.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Element>> _hierarchyElementCache =
        new ConcurrentDictionary<string, ConcurrentDictionary<string, Element>>(
            new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Maps a dimension to "subset|index" keys and their element names. A null name marks an index
    /// the server did not resolve.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _elementIndexMapCache =
        new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Child edges per "dimension|element" key. A null list records a lookup that failed with a
    /// RESTResponseException.
    /// </summary>
    private readonly Dictionary<string, List<IEdge>> _getChildElementsCache =
        new(new CaseAndSpaceInsensitiveComparer());

    private readonly Dictionary<string, List<IEdge>> _getParentElementsCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Holds "dimension|attribute" keys that were still absent after all of a dimension's
    /// definitions were loaded. Being a plain list, its Contains check uses ordinary case-sensitive
    /// string equality.
    /// </summary>
    private readonly List<string> _knownBadAttribute = new List<string>();

    /// <summary>
    /// Keyed by "dimension|subset" with a null value for a missing subset. preferPublic is not part
    /// of the key, so the preference of the first call decides the entry cached for that pair.
    /// </summary>
    private readonly Dictionary<string, ISubset> _subsetInfoCache =
        new(new CaseAndSpaceInsensitiveComparer());

    /// <summary>
    /// Counts server-bound calls by name. AddOrUpdate stores 0 on the first call for a name and
    /// adds one on each later call, so three calls leave a count of 2.
    /// </summary>
    public ConcurrentDictionary<string, int> CallCounter { get; } = new ConcurrentDictionary<string, int>();

    /// <summary>
    /// Set by GetCubeDimensionListFromCache and never cleared. Once set, it makes every later value
    /// read on this instance prepend a "Base" member, whatever cube is being read.
    /// </summary>
    private bool _hasSandbox;
    /// <summary>
    /// Set to true when ExecuteWithRetry runs out of retries and cleared by any later successful
    /// wrapped call. While true, GetCubeValueFromCacheOrServer stores a "Not Logged In" error
    /// instead of calling the server.
    /// </summary>
    private bool _failingWithRestNotLoggedInException;

    /// <summary>
    /// Refuses a server that is not already connected, because no method here connects on first
    /// use.
    /// </summary>
    public TM1ProviderRw(IServer service, TM1StoredConnection storedConnection)
    {
        if (!service.Connected) throw new Exception("Not connected to server.");
        StoredConnection = storedConnection;
        _server = service;
    }

    /// <summary>
    /// Both properties read through ExecuteWithRetry, so a lapsed session is reconnected before the
    /// value is returned.
    /// </summary>
    public string ServerName => ExecuteWithRetry(_server, () => _server.Name);

    public Version ServerVersion => ExecuteWithRetry(_server, () => _server.Version);

    /// <summary>
    /// This provider does not create, rename or add application content; those members only throw
    /// NotSupportedException.
    /// </summary>
    public Task<ApplicationDocument> AddApplicationDocument(string parentFolder, string name, Stream content)
    {
        throw new NotSupportedException();
    }

    public void ClearCounters()
    {
        CallCounter.Clear();
    }

    /// <summary>
    /// Deletes the server-side cellset by id. The dummy 0 gives ExecuteWithRetry a result type,
    /// since it only wraps functions that return a value.
    /// </summary>
    public void DestroyCellSet(Cellset cellset)
    {
        ExecuteWithRetry(_server, () =>
        {
            _server.Cellsets.DeleteCellset(cellset.Id);
            return 0;
        });
    }

    /// <summary>
    /// Returns true when the server version is at least the RESTConstants PA 2.0.0 product version.
    /// </summary>
    public bool IsExpandAboveMdxSupported()
    {
        return ExecuteWithRetry(_server, () =>
        {
            return _server.Version.CompareTo(RESTConstants.ProductVersion_PA_2_0_0) >= 0;
        });
    }
    
    /// <summary>
    /// Builds one TupleUpdate holding one UpdateCell with a dimension/element pair for each tuple
    /// member, in member order, and posts it through CallUpdate. Any failure, including one while
    /// building the update, surfaces as an ArgumentException that lists the member names and the
    /// original message but does not keep the original exception as inner. The value cache is not
    /// changed, so a value cached earlier for this tuple is still returned by later reads.
    /// </summary>
    public void UpdateCubeValue(string cubeName, Tm1Tuple tuple, string value, ILogger logger)
    {
        try
        {
            var tupleUpdate = new TupleUpdate();
            var cell = new UpdateCell();

            foreach (var arg in tuple.Members)
            {
                cell.AddCell(arg.Dimension, arg.Name);
            }

            tupleUpdate.Cells.Add(cell);
            tupleUpdate.Value = value;
            // The inner catch logs the failure with the value and tuple, then rethrows so that the
            // outer catch wraps it.
            try
            {
                CallUpdate(cubeName, new List<TupleUpdate>() { tupleUpdate });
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
            // Member names are joined with ", " so that the message identifies the cell, for
            // example "North, Sales".
            throw new ArgumentException("The specified DBS cell could not be updated: " + string.Join(
                ", ",
                tuple.Members.Select(x => x.Name)) + ". " + e.Message);
        }
    }
    
    /// <summary>
    /// Retrieves multiple cube values using efficient batching and caching
    /// </summary>
    public void GetMultipleCubeValues(
        string cubeName,
        List<Tm1Tuple> tuples,
        CubeValueSettings cubeValueSettings,
        IArchiveLogger logger,
        Action<List<Tm1Tuple>> doProcessTuples, 
        CancellationToken cancellationToken)
    {
        // For an unknown cube, every tuple gets an InvalidCubeException result and all of them go
        // to the callback in a single call, with no 2,500-item split.
        var cube = GetCubeFromCache(cubeName);
        if (cube == null)
        {
            tuples.ForEach(x=> x.Result = new InvalidCubeException(cubeName));
            doProcessTuples(tuples);
            return;
        }
        CancellationTokenUtils.CheckCancel(cancellationToken);
        
        // Collects resolved tuples from the cache pass, the parallel batches and the fallback
        // loop, and hands them to doProcessTuples in groups of 2,500.
        var processedTuplesCallbackService = new ProcessedTuplesCallbackService(doProcessTuples);
        
        // First check cache for all tuples
        foreach (var tuple in tuples.Where(TryGetCubeValueFromCache))
        {
            // TryGetCubeValueFromCache also sets Result. A tuple that is not ready gets an
            // exception result and is reported here as resolved.
            processedTuplesCallbackService.AddHit(tuple);
        }

        // Get values that aren't in cache
        var cacheMisses = tuples.Where(x => x.Result == null).ToList();
        // The misses are the tuples whose Result is still null after the cache pass.
        if (cacheMisses.Any())
        {
            try
            {
                logger.LogDebug($"Requesting values from cube({cube.Name})");

                // TupleBatchService groups the misses into batches according to cubeValueSettings.
                // Each batch yields MDX crosstab queries and keeps the tuples that have not yet
                // been answered.
                var batchService = new TupleBatchService(logger, cubeValueSettings, cube.Name);
                var batches = batchService.Parse(cacheMisses);

                // Process batches in parallel
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = cubeValueSettings.BatchThreadCount
                };

                // Batches run at up to BatchThreadCount at a time. Each batch first runs its
                // crosstab queries and then sends whatever tuples remain as one tuple-list
                // request, so the second step only asks for cells the crosstabs did not return.
                Parallel.ForEach(batches, parallelOptions, batch =>
                {
                    var mdxQueries = batch.GetMdxQueries();
                    // Numbers the crosstabs within a batch for the log lines only.
                    var crosstabCount = 1;
                    foreach (var batchQuery in mdxQueries)
                    {
                        CancellationTokenUtils.CheckCancel(cancellationToken);
                        try
                        {
                            logger.LogDebug($"Batch #{batch.BatchId,-4} CROSSTAB #{crosstabCount,-4} " +
                                            $"Batch Count: {batch.TupleCount(),-8} " +
                                            $"Query Count: {batchQuery.CellCount,-8} " +
                                            $"Efficiency: {batchQuery.Efficiency,2}%  " +
                                            $"Hits: {batchQuery.HitCount,-8} " +
                                            $"Rows: {batchQuery.RowCount,-5} " +
                                            $"Cols: {batchQuery.ColCount,-5} ");
                            crosstabCount += 1;
                            // The cellset is created without the streaming option that GetCellset
                            // uses.
                            CallCounter.AddOrUpdate("GetCellset", 0, (k, v) => Interlocked.Increment(ref v));
                            var cellset = ExecuteWithRetry(_server,
                                () => _server.Cellsets.AddCellset(batchQuery.MDXQuery, false));
                            foreach (var cell in cellset.Cells)
                            {
                                // Each returned cell is cached under a key built with the query's
                                // subset mappings. RemoveTuple takes the matching tuple out of the
                                // batch, so it is not requested again in the tuple-list step.
                                // RemoveTuple returns null for cells that match no pending tuple.
                                var tupleKey = AddCachedCubeValue(cube.Name, cell.Members, cell.IsError, cell.Value, batchQuery.SubsetMunMappings);
                                var tuple = batch.RemoveTuple(tupleKey);
                                if (tuple != null && TryGetCubeValueFromCache(tuple))
                                {
                                    processedTuplesCallbackService.AddHit(tuple);
                                }
                            }

                            // The server-side cellset is deleted once its cells are read.
                            DestroyCellSet(cellset);
                        }
                        catch (Exception ex)
                        {
                            // A failed crosstab is logged and the loop moves on. Its tuples stay
                            // in the batch, so the tuple-list step below still requests them.
                            logger.LogError(ex,$"Querying Batch #{batch.BatchId,-4} " +
                                               $"CROSSTAB #{crosstabCount,-4} " +
                                               $"Query Failed: {batchQuery.MDXQuery}");
                        }
                    }

                    try
                    {
                        // Converts each remaining tuple's members into a list that can be
                        // modified, so the sandbox member can be inserted without changing the
                        // tuple itself.
                        var batchList = batch.GetTuples().Select(x => x.Members.ToList<ICellTupleItem>()).ToList();
                        if (batchList.Count > 0)
                        {
                            CallCounter.AddOrUpdate("GetCubeValuesInBulk", 0, (k, v) => Interlocked.Increment(ref v));
                            logger.LogDebug($"Batch #{batch.BatchId,-4} TUPLELIST      " +
                                            $"Batch Count: {batch.TupleCount(),-8} " +
                                            $"Query Count: {batchList.Count,-8} " +
                                            $"Page Size: {cubeValueSettings.CubeBatchSize,-8}");
                            // Cube addresses on a sandbox-enabled server start with the Sandboxes
                            // dimension, which the cached dimension list leaves out, so "Base" is
                            // put in first position.
                            if (_hasSandbox)
                            {
                                foreach (var tupleItemForCall in batchList)
                                {
                                    tupleItemForCall.Insert(0, new CellMemberTupleItem("Base"));
                                }
                            }

                            // Reads the remaining cells in pages of CubeBatchSize. The no-op
                            // callback ignores progress reports.
                            var cubeValueResults = ExecuteWithRetry(_server,
                                () => cube.GetValues(
                                    batchList,
                                    true,
                                    cubeValueSettings.CubeBatchSize,
                                    false,
                                    _ => { }));
                            foreach (var result in cubeValueResults)
                            {
                                // Tuple-list results carry real element members, so no subset
                                // mapping is needed when building their keys.
                                var tupleKey = AddCachedCubeValue(cube.Name, result.Members, result.IsError, result.Value, null);
                                var tuple = batch.RemoveTuple(tupleKey);
                                if (tuple != null && TryGetCubeValueFromCache(tuple))
                                {
                                    processedTuplesCallbackService.AddHit(tuple);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged at debug level only. Tuples left unresolved here are picked up by
                        // the single-cell fallback after the parallel loop.
                        logger.LogDebug(ex,$"Querying Batch #{batch.BatchId} " +
                                           $"Query Failed");
                    }
                });

            }
            catch (Exception ex)
            {
                // Reached by failures in batch parsing or escaping Parallel.ForEach (which wraps
                // them in an AggregateException). These are logged and rethrown, so the callback
                // gets no Finish call.
                logger.LogError(ex,"Failed to retrieve batch of cube values");
                throw;
            }
        }

        CancellationTokenUtils.CheckCancel(cancellationToken);
        
        // Every tuple still without a result gets a single-cell read. That read always sets
        // Result, to a value or an exception, so every tuple reaches the callback.
        var innerCacheMisses = tuples.Where(x => x.Result == null).ToList();
        foreach (var tuple in innerCacheMisses)
        {
            CancellationTokenUtils.CheckCancel(cancellationToken);
            GetCubeValueFromCacheOrServer(cube, tuple); // Ensure all tuples are resolved
            processedTuplesCallbackService.AddHit(tuple);
        }

        // Sends the last partial group. It runs after Parallel.ForEach has returned, so no batch
        // thread is still adding.
        processedTuplesCallbackService.Finish();
    }
    
    /// <summary>
    /// Buffers resolved tuples and calls the callback with a copy each time 2,500 have gathered.
    /// The callback runs while the lock is held, so callbacks from parallel batches never overlap.
    /// For example, 6,000 tuples give calls of 2,500 and 2,500, and then 1,000 from Finish.
    /// </summary>
    class ProcessedTuplesCallbackService
    {
        private Action<List<Tm1Tuple>> _doProcessTuples;
        private List<Tm1Tuple> _processedTuples = new List<Tm1Tuple>();
        object _lock = new object();
        
        public ProcessedTuplesCallbackService(Action<List<Tm1Tuple>> doProcessTuples)
        {
            _doProcessTuples = doProcessTuples;
        }

        public void AddHit(Tm1Tuple tuple)
        {
            lock (_lock)
            {
                _processedTuples.Add(tuple);
                // Below the threshold the tuple only waits in the buffer.
                if (_processedTuples.Count < 2500) return;
                // A copy is passed because the buffer is cleared right after the callback returns.
                _doProcessTuples(_processedTuples.ToList());
                _processedTuples.Clear();
            }
        }

        /// <summary>
        /// Takes no lock and does not clear the buffer, so it is meant to run once after all AddHit
        /// calls have finished.
        /// </summary>
        public void Finish()
        {
            if (!_processedTuples.Any()) return;
            _doProcessTuples(_processedTuples.ToList());
        }
    }
    
    /// <summary>
    /// Builds the cache key from each member's element unique name, or from the member's own unique
    /// name when it has no element, and skips the sandbox Base member so that keys match tuples
    /// built without sandboxes. For example, members [Sandboxes].[Sandboxes].[Base],
    /// [Region].[Region].[North] and [Measure].[Measure].[Sales] give a key from the cube name plus
    /// the last two. Subset mappings replace names that stand for subset members. The key is
    /// returned so that the caller can find the pending tuple.
    /// </summary>
    private string AddCachedCubeValue(string cubeName, List<IMember> members, bool isError, object value, Dictionary<string, string>? subsetMunMappings)
    {
        var memberUniqueNames = members.Where(x=>x.Element?.UniqueName != "[Sandboxes].[Sandboxes].[Base]").Select(x => x.Element?.UniqueName ?? x.UniqueName).ToList();
        if (subsetMunMappings != null)
        {
            for (int i = 0; i < memberUniqueNames.Count; i++)
            {
                if (subsetMunMappings.ContainsKey(memberUniqueNames[i]))
                {
                    memberUniqueNames[i] = subsetMunMappings[memberUniqueNames[i]];
                }
            }
        }
        
        var tupleKey = Tm1Tuple.CreateTupleKey(cubeName, memberUniqueNames);
        if (isError)
        {
            // An error flag is dropped when any member is a numeric element, so the raw value is
            // cached for that cell instead of "#N/A".
            if (members.Any(x => x.Element?.Type == ElementType.Numeric))
            {
                isError = false;
            }
        }
        value = isError ? "#N/A" : value;
        // TryAdd keeps a value that is already cached, so a cell returned by two queries keeps its
        // first value.
        _cubeValueCache.TryAdd(tupleKey, value);
        return tupleKey;
    }

    /// <summary>
    /// Retrieves a single cube value
    /// </summary>
    public object GetCubeValue(string cubeName, Tm1Tuple tuple)
    {
        // Only an unknown cube throws. A failed cell read comes back as an exception object in the
        // result, not as a thrown exception.
        var cube = GetCubeFromCache(cubeName);
        if (cube == null) throw new InvalidCubeException(cubeName);
        GetCubeValueFromCacheOrServer(cube, tuple);
        return tuple.Result;
    }

    /// <summary>
    /// Serializes the updates to JSON and posts them to Cubes('name')/tm1.Update. Single quotes are
    /// doubled for the OData string literal, so O'Brien becomes 'O''Brien'. A non-success status
    /// throws with the response body as the message.
    /// </summary>
    private void CallUpdate(string cubeName, List<TupleUpdate> tupleUpdates)
    {
        var payload = JsonConvert.SerializeObject(tupleUpdates);
        var content = new StringContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var url = "Cubes('" + cubeName.Replace("'", "''") + "')/tm1.Update";
        
        var response = ExecuteWithRetry(_server, () => _server.ExecutePostCommand(url, content));
        
        if (!response.IsSuccessStatusCode)
        {
            // .Result blocks the calling thread until the error body has been read.
            throw new Exception(response.Content.ReadAsStringAsync().Result);
        }
    }

    #region Dimension/Element related methods
    
    /// <summary>
    /// Resolves a name against the dimension's "all" subset. An empty name throws at once. A cache
    /// hit by name, alias or unique name returns straight away, but a cached null means an earlier
    /// failure and throws without a server call. After a server lookup, the outcome is cached under
    /// the requested name (and the element's own name), including a null for a failure, so each
    /// failing name reaches the server only once.
    /// </summary>
    public Element GetElementByName(string dimension, string elementName)
    {
        var subsetName = "all";
        if (string.IsNullOrEmpty(elementName))
        {
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName);
        }
        var inCache = IsElementInCache(dimension, elementName);
        Element? element = null;
        if (inCache)
        {
            element = GetElementFromCache(dimension, elementName);
            if (element != null) return element;
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName);
        }
        
        CallCounter.AddOrUpdate("GetElementByName", 0, (k, v) => Interlocked.Increment(ref v));
        
        try
        {
            element = ExecuteWithRetry(_server, () =>
                _server.GetSubsetElementByElementName(dimension, subsetName, elementName, true, true) as Element);
        }
        catch (RESTResponseException ex)
        {
            // The failure is cached before throwing, so the next request for this name is answered
            // from the cache.
            AddElementToCache(dimension, null, elementName);
            GenerateAndThrowInvalidElementException(dimension, subsetName, elementName, ex);
        }

        AddElementToCache(dimension, element, elementName);
        // A lookup that returned no Element, or something other than an Element, is cached as null
        // and reported the same way as a REST error.
        if (element == null) GenerateAndThrowInvalidElementException(dimension, subsetName,  elementName);

        return element;
    }

    /// <summary>
    /// Same flow as the two-argument overload but against the per-hierarchy cache. Its keys are
    /// "hierarchy|name" and only exact matches count, with no scan of unique names.
    /// </summary>
    public Element GetElementByName(string dimension, string hierarchy, string elementName)
    {
        var subsetName = "all";
        if (string.IsNullOrEmpty(elementName))
        {
            GenerateAndThrowInvalidElementException(dimension, hierarchy,subsetName, elementName);
        }
        var inCache = IsElementInCache(dimension, hierarchy, elementName);
        Element? element = null;
        if (inCache)
        {
            element = GetElementFromCache(dimension, hierarchy, elementName);
            if (element != null) return element;
            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName);
        }
        
        CallCounter.AddOrUpdate("GetElementByName", 0, (k, v) => Interlocked.Increment(ref v));
        
        try
        {
            element = ExecuteWithRetry(_server, () => 
                _server.GetSubsetElementByElementName(dimension, hierarchy, subsetName, elementName, true, true) as Element);
        }
        catch (RESTResponseException ex)
        {
            AddElementToCache(dimension, hierarchy, null, elementName);
            GenerateAndThrowInvalidElementException(dimension, hierarchy, subsetName, elementName, ex);
        }

        AddElementToCache(dimension, hierarchy, element, elementName);
        if (element == null) GenerateAndThrowInvalidElementException(dimension, hierarchy,subsetName,  elementName);

        return element;
    }

    /// <summary>
    /// Looks up the element at a position in a subset, defaulting to "all" when no subset is given.
    /// The cache maps "subset|index" to an element name, which is then looked up in the name cache.
    /// preferPublic is inverted into the server call's final flag. The index is passed on to the
    /// server unchanged.
    /// </summary>
    public Element GetElementByIndex(string dimension, string subset, int index, bool preferPublic)
    {
        var subsetName = String.IsNullOrEmpty(subset) ? "all" : subset;
        var inCache = IsElementInCache(dimension, subset, index);
        Element? element = null;
        if (inCache)
        {
            element = GetElementFromCacheByIndex(dimension, subset, index);
            if (element != null) return element;
            GenerateAndThrowInvalidElementException(dimension, subset, index);
        }
        
        CallCounter.AddOrUpdate("GetElementByIndex", 0, (k, v) => Interlocked.Increment(ref v));
        
        try
        {
            element = ExecuteWithRetry(_server, () => 
                _server.GetSubsetElementByElementIndex(dimension, subsetName, index, true, !preferPublic) as Element);
        }
        catch (RESTResponseException ex)
        {
            // On a REST error the element is still null, so this stores a null mapping for the
            // index and a null entry under no name.
            AddElementToCache(dimension, subsetName, index, element, element?.Name);
            GenerateAndThrowInvalidElementException(dimension, subsetName, index, ex);
        }

        AddElementToCache(dimension, subsetName, index, element, element?.Name);
        if (element == null) GenerateAndThrowInvalidElementException(dimension, subsetName, index);

        return element;
    }

    /// <summary>
    /// Always throws. For the "all" subset the message leaves the subset out; for other subsets the
    /// literal "dimension" is passed as the first argument together with the subset name.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string subset, string element, Exception? exception = null)
    {
        if (subset == "all")
        {
            throw exception != null ? 
                new InvalidElementException(dimension, element, exception) :
                new InvalidElementException(dimension, element);
        }

        throw exception != null
            ? new InvalidElementException("dimension", dimension, subset, element, exception)
            : new InvalidElementException("dimension", dimension, subset, element);
    }
    
    /// <summary>
    /// Hierarchy form of the same rule: a subset name of "all" gives the shorter message.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string hierarchy, string subset, string element, Exception? exception = null)
    {
        if (subset == "all")
        {
            throw exception != null ? 
                new InvalidElementException(dimension, hierarchy, element, exception) :
                new InvalidElementException(dimension, hierarchy, element);
        }

        throw exception != null
            ? new InvalidElementException("dimension", dimension, hierarchy, subset, element, exception)
            : new InvalidElementException("dimension", dimension, hierarchy, subset, element);
    }
    
    /// <summary>
    /// Index form: the index takes the place of the element name in the message.
    /// </summary>
    private void GenerateAndThrowInvalidElementException(string dimension, string subset, int index, Exception? exception = null)
    {
        if (subset == "all")
        {
            throw exception != null ? 
                new InvalidElementException("dimension", dimension, index, exception) :
                new InvalidElementException("dimension", dimension, index);
        }

        throw exception != null
            ? new InvalidElementException("dimension", dimension, subset, index, exception)
            : new InvalidElementException("dimension", dimension, subset, index);
    }

    /// <summary>
    /// Delegates to the cached loader, which throws InvalidAttributeException for unknown
    /// attributes.
    /// </summary>
    public IAttributeDefinition GetElementAttributeDefinitions(string dimension, string attribute)
    {
        return GetElementAttributeDefinitionsFromCache(dimension, attribute);
    }

    /// <summary>
    /// Counts the dimension's elements with the server's DIMSIZ call.
    /// </summary>
    public int GetDimensionElementCount(string dimension)
    {
        CallCounter.AddOrUpdate("GetDimensionElementCount", 0, (k, v) => Interlocked.Increment(ref v));
        return _server.DIMSIZ(dimension);
    }

    /// <summary>
    /// Passes a null subset name and preferPublic false, so the dimension's elements come through
    /// the same subset-info and MDX path as a named subset.
    /// </summary>
    public List<Element> GetDimensionElements(string dimension)
    {
        return GetSubsetElements(dimension, null, false);
    }

    /// <summary>
    /// The tuple is evaluated left to right, so the counter is bumped before the subset lookup, and
    /// Item2 keeps only the count. An ElementCount of null comes back as 0.
    /// </summary>
    public int GetSubsetElementCount(string dimension, string subsetName, bool preferPublic)
    {
        return GetDimensionByName(dimension) != null ? 
               (CallCounter.AddOrUpdate("GetSubsetElementCount", 0, (k, v) => Interlocked.Increment(ref v)),
                GetSubsetInfo(dimension, subsetName, preferPublic)?.ElementCount ?? 0).Item2 : 0;
    }
    
    /// <summary>
    /// Reads a subset's members by wrapping it in a TM1SUBSETTOSET MDX expression over the
    /// same-named hierarchy. A ']' in the dimension name is doubled, so "A]B" becomes
    /// [A]]B].[A]]B]. The subset name goes inside double quotes as given. An empty list is returned
    /// when no subset info is found.
    /// </summary>
    public List<Element> GetSubsetElements(string dimension, string? subsetName, bool preferPublic)
    {
        string expression;
        
        var result = new List<Element>();
        var info = GetSubsetInfoFromCache(dimension, subsetName, preferPublic);
        if (info != null)
        {
            CallCounter.AddOrUpdate("GetSubsetElements", 0, (k, v) => Interlocked.Increment(ref v));
            // The private or public scope in the expression follows the type of the subset that
            // was found, not the preferPublic argument.
            var type = info.Type == SubsetType.Private ? "private" : "public";
            var escapedDimension = dimension.Replace("]", "]]");
            expression = $"TM1SUBSETTOSET([{escapedDimension}].[{escapedDimension}], \"{subsetName}\", \"{type}\")";
        
            result = ExecuteWithRetry(_server, () => _server.GetSubsetElements(dimension, dimension, expression, false)
                .ConvertAll(o => (Element)o));
        }

        return result;
    }

    /// <summary>
    /// The dimension name is also used as the hierarchy name. The alias and expandAbove arguments
    /// are passed to the server unchanged.
    /// </summary>
    public List<string> GetSubsetElementNamesByMdx(string dimension, string mdx, string alias = null, bool expandAbove = false)
    {
        CallCounter.AddOrUpdate("GetSubsetElementNamesByMdx", 0, (k, v) => Interlocked.Increment(ref v));
        return ExecuteWithRetry(_server, () => _server.GetSubsetElementList(dimension, dimension, mdx, alias, expandAbove));
    }

    /// <summary>
    /// index is 1-based over the cached dimension list, which excludes Sandboxes, so index 1 reads
    /// list[0]. An index outside the list throws the List indexer's ArgumentOutOfRangeException.
    /// </summary>
    public Dimension GetCubeDimensionByIndex(string cube, int index)
    {
        var i = index - 1;
        var name = GetCubeDimensionListFromCache(cube)[i];
        return GetDimensionByName(name);
    }

    /// <summary>
    /// Returns a cached dimension or fetches it, throwing InvalidDimensionException for names the
    /// server does not return. The whole lookup, including retry waits, runs under the cache lock,
    /// so concurrent callers wait for each other.
    /// </summary>
    public Dimension GetDimensionByName(string name)
    {
        lock (_dimensionCache)
        {
            // Check if we previously couldn't find the dimension
            if (_dimensionCache.ContainsKey(name) && _dimensionCache[name] == null)
            {
                throw new InvalidDimensionException(name);
            }

            if (_dimensionCache.ContainsKey(name))
            {
                return _dimensionCache[name];
            }

            CallCounter.AddOrUpdate("GetDimensionByName", 0, (k, v) => Interlocked.Increment(ref v));
            
            // The indexer's null result is what marks the dimension as missing.
            var dimension = ExecuteWithRetry(_server, () => _server.Dimensions[name]);
            if (dimension == null)
            {
                // Cache the negative result to avoid repeated server calls
                _dimensionCache[name] = null;
                throw new InvalidDimensionException(name);
            }

            _dimensionCache[name] = dimension;
            return _dimensionCache[name];
        }
    }

    /// <summary>
    /// Reads the session user directly, without retry. The result is null when the user is not a
    /// User.
    /// </summary>
    public User ActiveSession()
    {
        return _server.ActiveSession.User as User;
    }

    /// <summary>
    /// Returns the cached list itself, so changes a caller makes to it also change the cache.
    /// </summary>
    public List<string> GetCubeDimensionList(string cube)
    {
        return GetCubeDimensionListFromCache(cube);
    }

    /// <summary>
    /// Builds the axis for an MDX set with the dimension also used as hierarchy. Any failure is
    /// rethrown wrapped, with the query text in the message.
    /// </summary>
    public Axis GetAxisTuplesForMdxSubset(string mdxSubsetQuery, string dimensionName, bool expandAbove = false)
    {
        CallCounter.AddOrUpdate("GetAxisTuples", 0, (k, v) => Interlocked.Increment(ref v));

        try
        {
            return ExecuteWithRetry(_server, () => _server.GetAxisSetFromMdxQuery(mdxSubsetQuery, dimensionName, dimensionName, expandAbove));
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create get axis tuples for: " + mdxSubsetQuery, ex);
        }
    }
    
    /// <summary>
    /// Runs the MDX query, with the streaming parser turned on unless the stored connection's
    /// metadata says otherwise. Every cell is cached through AddCachedCubeValue with the caller's
    /// subset mappings, so later single-tuple reads can be answered locally. The cellset is
    /// returned undeleted; the caller can delete it with DestroyCellSet.
    /// </summary>
    public Cellset GetCellset(string cubeName, string query, Dictionary<string, string>? subsetMunMappings)
    {
        CallCounter.AddOrUpdate("GetCellset", 0, (k, v) => Interlocked.Increment(ref v));
        try
        {
            var cellset = ExecuteWithRetry(_server, () => _server.Cellsets.AddCellset(query, true,new CellRequestOptions() { UseStreamingParser = StoredConnection.GetMetadataProperty("UseStreamingParser", true)}));
            foreach (var cell in cellset.Cells)
            {
                AddCachedCubeValue(cubeName, cell.Members, cell.IsError, cell.Value, subsetMunMappings);
            }

            return cellset;
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to create cellset for: " + query, ex);
        }
    }

    /// <summary>
    /// DNLEV returns the dimension's level count.
    /// </summary>
    public int GetDimensionLevelCount(string dimension)
    {
        CallCounter.AddOrUpdate("GetDimensionLevelCount", 0, (k, v) => Interlocked.Increment(ref v));
        return ExecuteWithRetry(_server, () => _server.DNLEV(dimension));
    }

    /// <summary>
    /// Uses the same cache and preference rules as GetSubsetInfoFromCache, including throwing for a
    /// missing subset.
    /// </summary>
    public ISubset GetSubsetInfo(string dimension, string subset, bool preferPublic)
    {
        return GetSubsetInfoFromCache(dimension, subset, preferPublic);
    }

    /// <summary>
    /// The assignment inside the lambda is also its return value, which lets ExecuteWithRetryAsync
    /// infer the list type. folders keeps the last successful result.
    /// </summary>
    public async Task<List<ApplicationFolder>> GetApplicationFolderSubfolders(string path)
    {
        CallCounter.AddOrUpdate("GetApplicationFolders", 0, (k, v) => Interlocked.Increment(ref v));
        
        List<ApplicationFolder> folders = new List<ApplicationFolder>(0);
        await ExecuteWithRetryAsync(_server, async () => folders = await _server.GetApplicationFolders(path, false));
        
        return folders;
    }

    /// <summary>
    /// Same pattern as the folder listing, for the documents in a folder.
    /// </summary>
    public async Task<List<ApplicationDocument>> GetApplicationFolderDocuments(string path)
    {
        CallCounter.AddOrUpdate("GetApplicationDocuments", 0, (k, v) => Interlocked.Increment(ref v));

        List<ApplicationDocument> documents = new List<ApplicationDocument>(0);
        await ExecuteWithRetryAsync(_server, async () => documents = await _server.GetApplicationDocuments(path, false));
        return documents;
    }

    /// <summary>
    /// Fetches the document's metadata and content separately; neither result is cached.
    /// </summary>
    public async Task<ApplicationDocument> GetApplicationDocumentDetails(string pathToDocument)
    {
        CallCounter.AddOrUpdate("GetApplicationDocument", 0, (k, v) => Interlocked.Increment(ref v));
        return await ExecuteWithRetryAsync(_server, async () => await _server.GetApplicationDocument(pathToDocument, false));
    }
    
    public async Task<Stream> GetApplicationDocumentContent(string pathToDocument)
    {
        CallCounter.AddOrUpdate("GetApplicationDocumentContent", 0, (k, v) => Interlocked.Increment(ref v));
        return await ExecuteWithRetryAsync(_server, async () => await _server.GetApplicationDocumentContent(pathToDocument, false));
    }

    /// <summary>
    /// The 0 return gives the wrapped operation a result type for ExecuteWithRetryAsync.
    /// </summary>
    public async Task DeleteApplicationFolderContent(string pathToContent)
    {
        CallCounter.AddOrUpdate("DeleteApplicationFolderContent", 0, (k, v) => Interlocked.Increment(ref v));
        await ExecuteWithRetryAsync(_server, async () => { await _server.DeleteApplicationFolder(pathToContent); return 0; });
    }
    
    public Task<ApplicationFolder> RenameApplicationFolder(string pathToFolder, string newName)
    {
        throw new NotSupportedException();
    }

    public Task<ApplicationDocument> RenameApplicationDocument(string pathToDocument, string newName)
    {
        throw new NotSupportedException();
    }
    
    public Task<ApplicationFolder> AddApplicationFolder(string parentFolder, string name)
    {
        throw new NotSupportedException();
    }

    #endregion

    /// <summary>
    /// Increments a named counter using the same pattern as the inline AddOrUpdate calls.
    /// </summary>
    private void AddCall(string callName)
    {
        CallCounter.AddOrUpdate(callName, 0, (k, v) => Interlocked.Increment(ref v));
    }

    /// <summary>
    /// Caches per cube name as passed. The server is asked with the part after any colon, so
    /// "srv:Sales" checks and reads "Sales". A missing cube is cached as null and throws. A leading
    /// Sandboxes dimension is removed and sets _hasSandbox for the whole instance. A cube with no
    /// dimensions throws without caching, so it is asked about again next time.
    /// </summary>
    private List<string> GetCubeDimensionListFromCache(string cubeName)
    {
        lock (_dimListCache)
        {
            var key = cubeName;
            if (_dimListCache.ContainsKey(key))
            {
                if (_dimListCache[key] == null) throw new InvalidCubeException(cubeName);
                return _dimListCache[key];
            }

            // The existence check comes first so that a missing cube gives InvalidCubeException
            // rather than an error from the dimension list call.
            if (!ExecuteWithRetry(_server, () => _server.Cubes.Exists(GetStrippedCubeName(cubeName))))
            {
                _dimListCache[cubeName] = null;
                throw new InvalidCubeException(cubeName);
            }

            CallCounter.AddOrUpdate("GetCubeDimensionList", 0, (k, v) => Interlocked.Increment(ref v));
            var dimList = ExecuteWithRetry(_server, () => _server.GetCubeDimensionList(GetStrippedCubeName(cubeName)));

            if (!dimList.Any()) throw new Exception($"Cube '{cubeName}' does not have any dimensions");

            if (dimList[0] == "Sandboxes")
            {
                dimList.RemoveAt(0);
                _hasSandbox = true;
            }

            _dimListCache[key] = dimList;

            return _dimListCache[key];
        }
    }

    /// <summary>
    /// Returns true when a tuple needs no server call. A tuple that is not ready gets an
    /// argument-count exception as its result. Otherwise Result is set to the cached value on a hit
    /// or to null on a miss.
    /// </summary>
    private bool TryGetCubeValueFromCache(Tm1Tuple tuple)
    {
        if (!tuple.IsReady)
        {
            tuple.Result = new Exception("Cube value error. Incorrect number of arguments for DBR");
            return true;
        }
        
        var tupleKey = tuple.QualifiedKey;
        var tryGetResult = _cubeValueCache.TryGetValue(tupleKey, out var value);
        tuple.Result = value;
        return tryGetResult;
    }

    /// <summary>
    /// Always leaves a result on the tuple. Server failures become ArgumentException values that
    /// are cached under the tuple key, so the same failing cell is not requested again by this
    /// instance.
    /// </summary>
    private void GetCubeValueFromCacheOrServer(Cube cube, Tm1Tuple tuple)
    {
        try
        {
            if (TryGetCubeValueFromCache(tuple)) return;
            object? value = null;
            try
            {
                CallCounter.AddOrUpdate("GetCubeValue", 0, (k, v) => Interlocked.Increment(ref v));
                var tupleArgs = tuple.Members.ToList<ICellTupleItem>();
                if (_hasSandbox)
                {
                    tupleArgs.Insert(0, new CellMemberTupleItem("Base"));
                }

                // After retries have run out on an earlier call, the error is produced without
                // contacting the server. This error is also cached for the tuple.
                if (_failingWithRestNotLoggedInException)
                {
                    value = new ArgumentException($"The specified cell could not be retrieved: " + string.Join(
                        ", ",
                        tuple.Members.Select(x => x.Name)) + ". Not Logged In");
                }
                else
                {
                    // Single-cell read with the sandbox member already prepended when needed.
                    value = ExecuteWithRetry(_server, () => cube.GetValue(tupleArgs).Value);
                }
            }
            catch (Exception ex)
            {
                value = new ArgumentException($"The specified cell could not be retrieved: " + string.Join(
                    ", ",
                    tuple.Members.Select(x => x.Name)) + ". " + ex.Message);
            }


            // TryAdd does not replace a value that was cached by another path in the meantime, but
            // tuple.Result still gets this call's value.
            _cubeValueCache.TryAdd(tuple.QualifiedKey, value);

            tuple.Result = value;
        }
        catch (Exception ex)
        {
            // Catches failures from the cache step or the key itself and stores the exception as
            // the result.
            tuple.Result = ex;
        }
    }

    /// <summary>
    /// Returns the text between the first and second colon, or the whole name when there is no
    /// colon. "srv:Sales" gives "Sales", "a:b:c" gives "b" and "Sales:" gives an empty string.
    /// </summary>
    private string GetStrippedCubeName(string cubeName)
    {
        if (cubeName.Contains(":")) return cubeName.Split(':')?[1] ?? "";
        return cubeName;
    }

    /// <summary>
    /// Handles automatic retry with reconnection logic for REST API calls
    /// </summary>
    /// <typeparam name="T">Return type of the operation</typeparam>
    /// <param name="server">The server instance</param>
    /// <param name="doWork">The operation to execute</param>
    /// <returns>The result of the operation</returns>
    private T ExecuteWithRetry<T>(IServer server, Func<T> doWork)
    {
        // Only RESTNotLoggedInException, UnauthorizedAccessException and InvalidOperationException
        // are retried; other exceptions pass through at once. The counter is checked before it is
        // decremented, so failures 1 to 3 each wait 10 seconds, try to reconnect and retry, and
        // the fourth failure rethrows. That makes four attempts and about 30 seconds of waiting at
        // most. Callers holding a cache lock keep it during the waits.
        var maxRetries = 3;
        T result;
        while (true)
        {
            try
            {
                result = doWork();
                _failingWithRestNotLoggedInException = false;
                break;
            }
            catch (Exception ex) when (ex is RESTNotLoggedInException or UnauthorizedAccessException or InvalidOperationException)
            {
                if (maxRetries-- <= 0)
                {
                    // Marks the session as failed so that single-cell reads stop calling the
                    // server until a wrapped call succeeds again.
                    _failingWithRestNotLoggedInException = true;
                    throw;
                }

                // Blocks the current thread, including a parallel batch thread, for the whole
                // wait.
                Thread.Sleep(10000);
                // Attempt reconnection
                try
                {
                    // A failed reconnect still leads to the next attempt, and that attempt then
                    // decides whether to give up.
                    server.Reconnect();
                }
                catch (Exception)
                {
                    // Reconnection failure is ignored; the retry continues
                }
                // The flag is cleared even if the reconnect failed, because the next attempt sets
                // it again if it still cannot log in.
                _failingWithRestNotLoggedInException = false;
            }
        }

        return result;
    }

    /// <summary>
    /// Same rules and counts as ExecuteWithRetry, but waits with Task.Delay so no thread is blocked
    /// during the 10-second pauses. Reconnect is still called synchronously.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(IServer server, Func<Task<T>> doWork)
    {
        var maxRetries = 3;
        while (true)
        {
            try
            {
                var result = await doWork();
                _failingWithRestNotLoggedInException = false;
                return result;
            }
            catch (Exception ex) when (ex is RESTNotLoggedInException or UnauthorizedAccessException or InvalidOperationException)
            {
                if (maxRetries-- <= 0)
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
                    // Reconnection failure is ignored; the retry continues
                }
                _failingWithRestNotLoggedInException = false;
            }
        }
    }

    #region Dimension element related cached calls
    
    /// <summary>
    /// index is 1-based into the cached child edges, so index 2 reads children[1]. The child is
    /// resolved through GetElementByName, which throws for an unknown name. A null edge list, which
    /// is what the cache returns after an earlier failed lookup, or an index out of range throws
    /// the "Unable to retrieve children" error.
    /// </summary>
    public Element GetElementChildByIndex(string dimension, string elementName, int index)
    {
        int i = index - 1;
        var children = GetChildElementsFromCache(dimension, elementName);
        if (children != null && i >= 0 && i < children.Count)
        {
            var element = GetElementByName(dimension, children[i].ChildName);
            if (element != null) return element;
            GenerateAndThrowInvalidElementException(dimension, "all", children[i].ChildName);
        }

        throw new InvalidElementException(
            $"Unable to retrieve children for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <summary>
    /// An element without children returns 0. A cached null from an earlier failure throws.
    /// </summary>
    public int GetElementChildCount(string dimension, string elementName)
    {
        var children = GetChildElementsFromCache(dimension, elementName);
        if (children != null) return children.Count;
        throw new InvalidElementException(
            $"Unable to retrieve children for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <summary>
    /// Walks the parent's child edges and matches the requested child by element name or by any
    /// attribute value, so an alias also finds the child. The weight is cast to int, which
    /// truncates 0.5 to 0. A parent with no children returns 0, and a child that is not found
    /// throws.
    /// </summary>
    public int GetElementWeight(string dimension, string parentElementName, string childElementName)
    {
        var children = GetChildElementsFromCache(dimension, parentElementName);
        if (children == null)
            throw new InvalidElementException(
                $"Unable to retrieve children for [{dimension}].[{dimension}].[{parentElementName}].");
        if (children.Count == 0) return 0;
        foreach (var edge in children)
        {
            var element = GetElementByName(dimension, edge.ChildName);
            if (element.Name == childElementName || element.AttributeValues.ContainsValue(childElementName))
                return (int) edge.Weight;
        }

        throw new InvalidElementException(
            $"Unable to load weight for element [{dimension}].[{childElementName}] with parent [{dimension}].[{parentElementName}]");
    }

    /// <summary>
    /// Calls the server directly each time, without caching or counting.
    /// </summary>
    public bool IsChildOfElement(string dimension, string childElementName, string parentElementName)
    {
        return ExecuteWithRetry(_server, () => _server.Dimensions.MemberExistsAsChild(dimension, childElementName, parentElementName));
    }

    /// <summary>
    /// Same 1-based rule as GetElementChildByIndex, applied to the parent edges.
    /// </summary>
    public Element GetElementParentByIndex(string dimension, string elementName, int index)
    {
        int i = index - 1;
        var parents = GetParentElementsFromCache(dimension, elementName);
        if (parents != null && i >= 0 && i < parents.Count)
        {
            var element = GetElementByName(dimension, parents[i].ParentName);
            if (element != null) return element;
            GenerateAndThrowInvalidElementException(dimension, "all", parents[i].ParentName);
        }

        throw new InvalidElementException(
            $"Unable to retrieve parents for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <summary>
    /// A cached null from an earlier failed lookup throws instead of returning a count.
    /// </summary>
    public int GetElementParentCount(string dimension, string elementName)
    {
        var parents = GetParentElementsFromCache(dimension, elementName);
        if (parents != null) return parents.Count;
        throw new InvalidElementException(
            $"Unable to retrieve parents for [{dimension}].[{dimension}].[{elementName}].");
    }

    /// <summary>
    /// Caches by the full name as passed and asks the server with the stripped name. Missing cubes
    /// are not cached, so they return null and are looked up again on the next call.
    /// </summary>
    private Cube? GetCubeFromCache(string cubeName)
    {
        lock (_cubeCache)
        {
            var key = cubeName;
            if (_cubeCache.ContainsKey(key))
                return _cubeCache[key];

            CallCounter.AddOrUpdate("GetCube", 0, (k, v) => Interlocked.Increment(ref v));

            var cube = ExecuteWithRetry(_server, () => _server.Cubes[GetStrippedCubeName(cubeName)]);
            
            if (cube == null) return null;

            _cubeCache[key] = cube;


            return _cubeCache[key];
        }
    }

    /// <summary>
    /// Finds a subset, asking the server whether a private and a public version exist and fetching
    /// each one that does (up to four calls inside one retry). preferPublic chooses which one wins
    /// when both exist. A subset in neither scope is cached as null and throws, with the server's
    /// dimension name in the message.
    /// </summary>
    private ISubset? GetSubsetInfoFromCache(string dimension, string? subset, bool preferPublic)
    {
        lock (_subsetInfoCache)
        {
            var key = $"{dimension}|{subset}";
            if (_subsetInfoCache.ContainsKey(key))
            {
                if (_subsetInfoCache[key] == null) throw new InvalidSubsetException(dimension, subset);
                return _subsetInfoCache[key];
            }

            CallCounter.AddOrUpdate("GetSubsetInfoFromCache", 0, (k, v) => Interlocked.Increment(ref v));
            var dimensionObj = GetDimensionByName(dimension);
            var info = ExecuteWithRetry(_server, () =>
            {
                // Both scopes are always queried, even when the preferred one is found, so the
                // fallback is already at hand.
                var privateSubset = _server.Dimensions.SubsetExists(dimensionObj.Name, dimensionObj.Name, subset, false)
                    ? _server.Dimensions.GetSubsetInfo(dimensionObj.Name, dimensionObj.Name, subset, false)
                    : null;
                var publicSubset = _server.Dimensions.SubsetExists(dimensionObj.Name, dimensionObj.Name, subset, true)
                    ? _server.Dimensions.GetSubsetInfo(dimensionObj.Name, dimensionObj.Name, subset, true)
                    : null;
                if (!preferPublic) return privateSubset ?? publicSubset;
                return publicSubset ?? privateSubset;
            });
            
            if (info == null)
            {
                _subsetInfoCache[key] = null;
                throw new InvalidSubsetException(dimensionObj.Name, subset);
            }

            _subsetInfoCache[key] = info;

            return _subsetInfoCache[key];
        }
    }

    /// <summary>
    /// On a miss, loads every attribute definition of the dimension at once and caches each of them
    /// under the server's dimension name. A later request for any attribute of that dimension is
    /// then served locally. A name still absent after the load is recorded in _knownBadAttribute
    /// and throws, and later requests for it throw without a server call.
    /// </summary>
    private IAttributeDefinition GetElementAttributeDefinitionsFromCache(string dimension, string attribute)
    {
        lock (_elementAttributesCache)
        {
            var key = $"{dimension}|{attribute}";
            if (_elementAttributesCache.ContainsKey(key))
                return _elementAttributesCache[key];

            if (_knownBadAttribute.Contains(key))
                throw new InvalidAttributeException(dimension, attribute);

            CallCounter.AddOrUpdate("GetElementAttributes", 0, (k, v) => Interlocked.Increment(ref v));
            var dimensionObj = GetDimensionByName(dimension);
            foreach (var attributeObj in ExecuteWithRetry(_server, () => _server.Dimensions.GetElementAttributeDefinitions(dimensionObj.Name, null)))
            {
                var newKey = $"{dimensionObj.Name}|{attributeObj.Name}";
                // Existing entries are kept, so reloading after a miss does not fail on keys that
                // were already added.
                if (!_elementAttributesCache.ContainsKey(newKey))
                    _elementAttributesCache.Add(newKey, attributeObj);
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
    /// Returns cached child edges, or fetches and caches them. On a RESTResponseException the first
    /// call throws, while later calls return the cached null. Other exceptions are not cached.
    /// </summary>
    private List<IEdge> GetChildElementsFromCache(string dimension, string element)
    {
        lock (_getChildElementsCache)
        {
            var key = $"{dimension}|{element}";
            if (_getChildElementsCache.ContainsKey(key))
                return _getChildElementsCache[key];

            CallCounter.AddOrUpdate("GetChildElements", 0, (k, v) => Interlocked.Increment(ref v));
            try
            {
                var data = ExecuteWithRetry(_server, () => _server.Dimensions.GetChildElements(dimension, element));
                _getChildElementsCache[key] = data;
                return _getChildElementsCache[key];
            }
            catch (RESTResponseException e)
            {
                // A null entry is stored for a failed lookup; callers that get it from the cache
                // treat null as failure.
                _getChildElementsCache[key] = null;
                throw new InvalidElementException(
                    $"Unable to retrieve children for [{dimension}].[{dimension}].[{element}].", e);
            }
        }
    }

    /// <summary>
    /// Mirrors GetChildElementsFromCache for parent edges, including caching null after a
    /// RESTResponseException so that later calls get null rather than an exception.
    /// </summary>
    private List<IEdge> GetParentElementsFromCache(string dimension, string element)
    {
        lock (_getParentElementsCache)
        {
            var key = $"{dimension}|{element}";
            if (_getParentElementsCache.ContainsKey(key))
                return _getParentElementsCache[key];

            CallCounter.AddOrUpdate("GetParentElements", 0, (k, v) => Interlocked.Increment(ref v));
            try
            {
                var data = ExecuteWithRetry(_server, () => _server.Dimensions.GetParentElements(dimension, element));
                _getParentElementsCache[key] = data;
                return _getParentElementsCache[key];
            }
            catch (RESTResponseException e)
            {
                _getParentElementsCache[key] = null;
                throw new InvalidElementException(
                    $"Unable to retrieve parents for [{dimension}].[{dimension}].[{element}].", e);
            }
        }
    }

    #region Element cache checks
    
    /// <summary>
    /// True when the index has any mapping, including a null one, which callers treat as a known
    /// failure.
    /// </summary>
    private bool IsElementInCache(string dimensionName, string subset, int index)
    {
        if (_elementIndexMapCache.TryGetValue(dimensionName, out var cache))
            return cache.ContainsKey($"{subset}|{index}");
        return false;
    }

    /// <summary>
    /// A null mapping returns null here, which makes GetElementByIndex throw.
    /// </summary>
    private Element? GetElementFromCacheByIndex(string dimensionName, string subset, int index)
    {
        if (_elementIndexMapCache.TryGetValue(dimensionName, out var cache))
        {
            if (cache.TryGetValue($"{subset}|{index}", out var elementName) && elementName != null)
            {
                return GetElementFromCache(dimensionName, elementName);
            }
        }
        return null;
    }
    
    /// <summary>
    /// Checks for an exact key first, then scans every cached element of the dimension for a
    /// matching Name or UniqueName, so the miss path is linear in the size of that cache.
    /// </summary>
    private bool IsElementInCache(string dimensionName, string elementName)
    {
        if (_elementCache.TryGetValue(dimensionName, out var cache))
        {
            if (cache.ContainsKey(elementName))
                return true;
            return cache.Values.Any(x => x?.Name == elementName || x?.UniqueName == elementName);
        }
        return false;
    }

    /// <summary>
    /// Only an exact "hierarchy|name" key counts as cached.
    /// </summary>
    private bool IsElementInCache(string dimensionName, string hierarchy, string elementName)
    {
        if (_hierarchyElementCache.TryGetValue(dimensionName, out var cache))
        {
            if (cache.ContainsKey($"{hierarchy}|{elementName}"))
                return true;
            return false;
        }
        return false;
    }
    
    /// <summary>
    /// Uses the same lookup order as IsElementInCache. A key holding null returns null, which
    /// callers read as a cached failure.
    /// </summary>
    private Element? GetElementFromCache(string dimensionName, string elementName)
    {
        if (_elementCache.TryGetValue(dimensionName, out var cache))
        {
            if (cache.TryGetValue(elementName, out var element))
                return element;
            return cache.Values.FirstOrDefault(x => x?.Name == elementName || x?.UniqueName == elementName);
        }
        return null;
    }
    
    /// <summary>
    /// Exact key only. Returns null both for a cached failure and for a missing key.
    /// </summary>
    private Element? GetElementFromCache(string dimensionName, string hierarchy, string elementName)
    {
        if (_hierarchyElementCache.TryGetValue(dimensionName, out var cache))
        {
            if (cache.TryGetValue($"{hierarchy}|{elementName}", out var element))
                return element;
            return null;
        }
        return null;
    }

    /// <summary>
    /// Stores the element under its own name and under the name it was requested by, so a request
    /// for the alias "Nth" of element "North" fills both keys. A null element is stored only under
    /// the requested name, marking that name as failed. TryAdd keeps entries that already exist.
    /// </summary>
    private void AddElementToCache(string dimension, Element? element, string aliasName)
    {
        var cache = _elementCache.GetOrAdd(dimension,
                 x => new ConcurrentDictionary<string, Element>(new CaseAndSpaceInsensitiveComparer()));
        if (element != null)
        {
            cache.TryAdd(element.Name, element);
        }
        if (!String.IsNullOrWhiteSpace(aliasName))
        {
            cache.TryAdd(aliasName, element);
        }
    }
    
    /// <summary>
    /// Hierarchy version: both keys are prefixed with "hierarchy|".
    /// </summary>
    private void AddElementToCache(string dimension, string hierarchy, Element? element, string aliasName)
    {
        var cache = _hierarchyElementCache.GetOrAdd(dimension,
            x => new ConcurrentDictionary<string, Element>(new CaseAndSpaceInsensitiveComparer()));
        if (element != null)
        {
            cache.TryAdd($"{hierarchy}|{element.Name}", element);
        }
        if (!String.IsNullOrWhiteSpace(aliasName))
        {
            cache.TryAdd($"{hierarchy}|{aliasName}", element);
        }
    }
    
    /// <summary>
    /// Fills the name cache and then maps "subset|index" to the element's name, or to null when it
    /// was not found.
    /// </summary>
    private void AddElementToCache(string dimension, string subset, int elemIndex, Element? element, string aliasName)
    {
        AddElementToCache(dimension, element, aliasName);
        var key = $"{subset}|{elemIndex}";
        var cache = _elementIndexMapCache.GetOrAdd(dimension,
            x => new ConcurrentDictionary<string, string>(new CaseAndSpaceInsensitiveComparer()));

        cache.TryAdd(key, element?.Name); // Map subset and index to element name
    }
    
    #endregion
    
    #endregion
 
    
    #region Application Folder Cache checks

    /// <summary>
    /// Keyed by the exact folder path, because the outer folder and document dictionaries use the
    /// default string comparer.
    /// </summary>
    private bool IsAppFolderInCache(string folderPath)
    {
        return _appFolderFolders.TryGetValue(folderPath, out _);
    }
    
    /// <summary>
    /// True only when the parent's subfolder map exists and holds that name.
    /// </summary>
    private bool IsAppFolderSubfolderInCache(string parentPath, string folderName)
    {
        if (_appFolderFolders.TryGetValue(parentPath, out var cache))
            return cache.ContainsKey(folderName);
        return false;
    }
    
    /// <summary>
    /// True only when the folder's document map exists and holds that name.
    /// </summary>
    private bool IsAppFolderDocumentInCache(string parentPath, string documentName)
    {
        if (_appFolderDocuments.TryGetValue(parentPath, out var cache))
            return cache.ContainsKey(documentName);
        return false;
    }
    
    private ConcurrentDictionary<string, ApplicationFolder>? GetSubfoldersFromAppFolderCache(string folderPath)
    {
        if (_appFolderFolders.TryGetValue(folderPath, out var cache))
        {
            return cache;
        }
        return null;
    }
    
    private ConcurrentDictionary<string, ApplicationDocument>? GetDocumentsFromAppFolderCache(string folderPath)
    {
        if (_appFolderDocuments.TryGetValue(folderPath, out var cache))
        {
            return cache;
        }
        return null;
    }
    
    private ApplicationFolder? GetSubfolderFromAppFolderCache(string parentPath, string folderName)
    {
        if (_appFolderFolders.TryGetValue(parentPath, out var cache) && cache.TryGetValue(folderName, out var subfolder))
        {
            return subfolder;
        }
        return null;
    }
    
    private ApplicationDocument? GetDocumentFromAppFolderCache(string parentPath, string documentName)
    {
        if (_appFolderDocuments.TryGetValue(parentPath, out var cache) && cache.TryGetValue(documentName, out var document))
        {
            return document;
        }
        return null;
    }
    
    /// <summary>
    /// TryAdd keeps an entry that already exists for the same name, so later additions do not
    /// overwrite it.
    /// </summary>
    private void AddSubfolderToAppFolderCache(string parentPath, ApplicationFolder appFolder)
    {
        var cache = _appFolderFolders.GetOrAdd(parentPath, x => new ConcurrentDictionary<string, ApplicationFolder>());
        cache.TryAdd(appFolder.Name, appFolder);
    }
    
    private void AddDocumentToAppFolderCache(string parentPath, ApplicationDocument appDocument)
    {
        var cache = _appFolderDocuments.GetOrAdd(parentPath, x => new ConcurrentDictionary<string, ApplicationDocument>());
        cache.TryAdd(appDocument.Name, appDocument);
    }

    /// <summary>
    /// Removes the folder from its parent's map. If it was there, it also drops the subfolder and
    /// document maps stored under "parent/name", then calls itself for each subfolder that map
    /// held, using that combined path as the parent.
    /// </summary>
    private void DeleteFolderFromAppFolderCache(string parentPath, string folderName)
    {
        if (IsAppFolderInCache(parentPath))
        {
            ApplicationFolder? folder = null;
            GetSubfoldersFromAppFolderCache(parentPath)?.TryRemove(folderName, out folder);
            if (folder != null)
            {
                string folderPath = $"{parentPath}/{folderName}";
                _appFolderFolders.TryRemove(folderPath, out var f);
                _appFolderDocuments.TryRemove(folderPath, out var d);

                if (f != null)
                {
                    var subFolders = f.Values.ToList();
                    foreach (var subfolder in subFolders)
                    {
                        DeleteFolderFromAppFolderCache(folderPath, subfolder.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes one document from the document map of its folder path.
    /// </summary>
    private void DeleteDocumentFromAppFolderCache(string folderPath, string documentName)
    {
        if (IsAppFolderDocumentInCache(folderPath, documentName))
        {
            _appFolderDocuments.TryGetValue(folderPath, out var documents);
            if (documents != null)
            {
                documents.TryRemove(documentName, out var d);
            }
        }
    }
    #endregion
    
}
