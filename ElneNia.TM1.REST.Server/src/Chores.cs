using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// Collection of all chores in TM1 instance.
    /// </summary>
    public class Chores : IDisposable, IEnumerable<Chore>
    {
        private readonly RESTConnection _connection;
        private object _lock = new object();
        private uint? _count;
        private List<Chore> _items;
        private bool _disposed;

        /// <summary>
        /// Invisible constructor for internal use.
        /// </summary>
        private Chores()
        {
            _disposed = false;
        }

        /// <summary>
        /// Invisible constructor for internal use.
        /// </summary>
        internal Chores(RESTConnection cachedConnection)
            : this()
        {
            _connection = cachedConnection;
        }

        /// <summary>
        /// Get quantity of chores that exist on TM1 server.
        /// </summary>
        public uint Count
        {
            get
            {
                lock (_lock)
                {
                    if (!_count.HasValue)
                    {
                        PopulateChoreCount();
                    }

                    return _count.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// Access <see cref="Chore"/> object from <see cref="Chores"/> collection by index.
        /// </summary>
        /// <param name="index">ascending order, zero-based.</param>
        public Chore this[int index]
        {
            get
            {
                lock (_lock)
                {
                    if (_items == null)
                    {
                        PopulateChores();
                    }

                    if (_items != null)
                    {
                        return _items[index];
                    }

                    // Only reached when population left _items null; PopulateChores always assigns
                    // a list, so an index past the end throws from List<T> instead.
                    throw new ArgumentOutOfRangeException("Chore not found at index: " + index);
                }
            }
        }

        /// <summary>
        /// Access "Chore" object from "Chores" collection by name.
        /// </summary>
        /// <param name="name">name of chore as string value.</param>
        public Chore this[string name]
        {
            get
            {
                lock (_lock)
                {
                    if (_items == null)
                    {
                        PopulateChores();
                    }
                    if (_items != null)
                    {
                        // Match ignores case and all spaces, so "Daily Load" and "dailyload" find
                        // the same chore; returns null rather than throwing when nothing matches.
                        return _items.Find(i => (StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() == StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant()));
                    }

                    // Unreachable after PopulateChores, which never leaves _items null; a missing
                    // name yields null from Find above.
                    throw new ArgumentOutOfRangeException("Chore not found: " + name);
                }
            }
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this collection.
        /// </summary>
        public IEnumerator<Chore> GetEnumerator()
        {
            // Unlike the indexers this path takes no lock, so a concurrent Refresh can null _items
            // between population and the enumerator call.
            if (_items == null)
            {
                PopulateChores();
            }
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this collection.
        /// </summary>
        IEnumerator<Chore> IEnumerable<Chore>.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this instance.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Determine whether a <see cref="Chore"/> with specified index exists in <see cref="Chores"/> collection.
        /// </summary>
        /// <param name="index">ascending order, zero-based.</param>
        public bool Exists(int index)
        {
            // Uses the count query, not the loaded list, so this can trigger a server round trip
            // even when items were never fetched.
            return (index >= 0 && index < Count);
        }

        /// <summary>
        /// Determine whether a <see cref="Chore"/> with specified name exists in <see cref="Chores"/> collection.
        /// </summary>
        /// <param name="name">Name of element to check for existence.</param>
        public bool Exists(string name)
        {
            string actualName;
            return Exists(name, out actualName);
        }

        /// <summary>
        /// Determine whether a <see cref="Chore"/> with specified name exists in <see cref="Chores"/> collection.
        /// </summary>
        /// <param name="name">Name of element to check for existence.</param>
        /// <param name="foundChoreName">The output parameter containing the name with exactly matching capitalisation from the TM1 server if this chore exists.</param>
        public bool Exists(string name, out string foundChoreName)
        {
            foundChoreName = null;
            
            // When the list is already loaded the check runs locally against cached names, so a
            // chore created on the server after loading is not seen until Refresh.
            if (_items != null)
            {
                // Comparison strips spaces and upper-cases both sides, matching the indexer's rule
                // so Exists and this[name] agree on what counts as the same chore.
                var matchedItem = _items.FirstOrDefault(o => StringHelperFunctions.StripSpacesFromString(o.Name).ToUpperInvariant().Equals(StringHelperFunctions.StripSpacesFromString(name).ToUpperInvariant()));
                if (matchedItem != null)
                {
                    foundChoreName = matchedItem.Name;
                    return true;
                }

                return false;
            }
            else
            {
                if (_connection != null)
                {
                    // Without a cached list, asks the server for just the Name of that chore,
                    // which also yields the server's exact capitalisation.
                    using (var requestTask = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, default(System.Threading.CancellationToken), "ChoreExists", $"Chores('{RESTTools.EncodeEntityNameForUrlString(name)}')?$select=Name", RESTCallPreflightCheckLevel.CheckConnectionAndAuth, false, true).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        if (requestTask != null && requestTask.ValidateTask() && requestTask.ResponseParseException == null)
                        {
                            foundChoreName = requestTask.ParsedResponseValue;
                            // A parsed null name means no chore was returned, so the result is
                            // false even though the request itself succeeded.
                            return foundChoreName != null;
                        }
                    }
                }
            }

            // Reached when there is no connection or the lookup request failed or could not be
            // parsed; a failed request reads the same as a missing chore.
            return false;
        }

        /// <summary>
        /// Refresh information stored inside of the object for the underlying TM1 server object.
        /// </summary>
        public void Refresh()
        {
            // Clearing both makes the next Count, indexer or enumeration query the server again;
            // no lock is taken here.
            _count = null;
            _items = null;
        }

        /// <summary>
        /// Retrieve quantity of chores collection by querying TM1 restful web service.
        /// </summary>
        private void PopulateChoreCount()
        {
            lock (_lock)
            {
                // Re-checked under the lock so two threads racing into Count issue only one
                // request.
                if (_count.HasValue)
                {
                    return;
                }

                // Set to 0 before the request so a failed or missing connection leaves a cached
                // zero rather than retrying on every access until Refresh.
                _count = 0;
                if (_connection != null)
                {
                    using (var requestTask = RESTFactory.RunSingleGetQuery<SimpleListCountGetTask>(_connection, default(System.Threading.CancellationToken), "ChoreCount", $"Chores/$count?$format=text/plain", RESTCallPreflightCheckLevel.CheckConnectionAndAuth, false, true).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        if (requestTask != null && requestTask.ValidateTask())
                        {
                            // A parse failure or a null parsed value both fall back to 0.
                            _count = (uint)(requestTask.ValidateTask() && requestTask.ResponseParseException == null ? requestTask.ParsedResponseValue.GetValueOrDefault() : 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieve chores collection by querying TM1 restful web service.
        /// </summary>
        private void PopulateChores()
        {
            lock (_lock)
            {
                // Needs both cached; a count alone from PopulateChoreCount still forces the full
                // list to be fetched.
                if (_count.HasValue && _items != null)
                {
                    return;
                }

                // Reset to an empty list first so every caller after this sees a non-null _items
                // even when the request fails, which the indexers rely on.
                _count = 0;
                _items = new List<Chore>(0);
                if (_connection != null)
                {
                    using (var choresTask = RESTFactory.RunSingleGetQuery<ChoreListGetTask>(_connection, default(System.Threading.CancellationToken), "Chores", $"Chores?$select=Name,StartTime,DSTSensitive,Active,ExecutionMode,Frequency", RESTCallPreflightCheckLevel.CheckConnectionAndAuth, false, true).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        if (choresTask != null && choresTask.ValidateTask() && choresTask.ResponseParseException == null)
                        {
                            // A null parsed list becomes empty so _count and _items stay
                            // consistent at 0.
                            _items = choresTask.ParsedResponseValue ?? new List<Chore>(0);
                            _count = (uint)_items.Count;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Update existing chore or create a new chore.
        /// </summary>
        public async System.Threading.Tasks.Task<ResponseStatus> UpdateOrCreate(string choreName, string json)
        {
            // Exists can run a server query, and ActualName repeats the check, so the name is
            // resolved twice before patching.
            if (Exists(choreName))
                return await UpdateExisting(ActualName(choreName), json);
            else
                return await Create(json);
        }

        /// <summary>
        /// Update existing chore.
        /// </summary>
        /// <returns>Returns ResponseStatus</returns>
        private async System.Threading.Tasks.Task<ResponseStatus> UpdateExisting(string choreName, string json)
        {
            // The chore's JSON is captured before the PATCH so the returned status carries the
            // state prior to the update; this[choreName] returns null for an unknown name and this
            // line then throws.
            var origJson = this[choreName].OriginalJson;
            var response = await _connection.ExecutePatchCommandAsync($"Chores('{RESTTools.EncodeEntityNameForUrlString(choreName)}')", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            // Any 2xx counts as success for an update, whereas creation below only accepts 201.
            var success = response.IsSuccessStatusCode;
            var responseMsg = await response.Content.ReadAsStringAsync();

            return new ResponseStatus(success, responseMsg, origJson);
        }

        /// <summary>
        /// Create a new chore.
        /// </summary>
        /// <returns>Returns ResponseStatus</returns>
        private async System.Threading.Tasks.Task<ResponseStatus> Create(string json)
        {
            var response = await _connection.ExecutePostCommandAsync("Chores", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            // Only 201 Created is treated as success; any other 2xx code reports failure.
            var success = response.StatusCode == System.Net.HttpStatusCode.Created;
            var responseMsg = await response.Content.ReadAsStringAsync();

            // A new chore has no prior JSON, so the original is an empty string.
            return new ResponseStatus(success, responseMsg, "");
        }

        /// <summary>
        /// Returns actual name of chore.
        /// </summary>
        private string ActualName(string choreName)
        {
            string actualName;
            // Needed so the PATCH URL uses the server's exact capitalisation rather than the
            // caller's spelling.
            var exists = Exists(choreName, out actualName);
            if (exists)
                return actualName;
            else
                throw new Exception("Chore " + choreName + " does not exist.");
        }

        /// <summary>
        /// Dispose object.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (!_disposed)
                {
                    // Only flips the flag; no connection or cached data is released, and other
                    // members do not check it.
                    _disposed = true;
                }
            }
        }
    }
}
