/*
 * Caches the server's process list and count on first use, and serves the indexers, enumeration
 * and existence checks from them until Refresh clears both. Reads block on RESTFactory's
 * asynchronous requests and take one lock around the caches. The count can be fetched on its own
 * with a $count request, while loading the full list also sets the count. Delete, UpdateOrCreate
 * and ExecuteScript are asynchronous and call the connection directly, returning the status and
 * response body. UpdateOrCreate chooses between patching and posting by asking Exists, then
 * patches under the server's own spelling of the name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class Processes : IDisposable, IEnumerable<Process>
    {
        private readonly RESTConnection _connection;
        /// <summary>
        /// Null means not fetched yet; filled either by PopulateProcessCount from the $count
        /// request or by PopulateProcesses from the list length.
        /// </summary>
        private uint? _count;
        /// <summary>
        /// Null until loaded; once loaded, Exists(name) answers from it without a request.
        /// </summary>
        private List<Process> _items;
        private bool _disposed;
        /// <summary>
        /// Guards both caches. C# locks are reentrant, so the indexers can call PopulateProcesses
        /// while already holding this lock.
        /// </summary>
        private object _lock = new object();

        private Processes()
        {
            _disposed = false;
        }

        internal Processes(RESTConnection cachedConnection)
            : this()
        {
            _connection = cachedConnection;
        }

        public uint Count
        {
            get
            {
                // Uses the $count request, so reading Count alone does not download the whole
                // process list.
                if (!_count.HasValue) PopulateProcessCount();
                return _count ?? 0;
            }
        }

        public Process this[int index]
        {
            get 
            {
                lock (_lock)
                {
                    if (_items == null) PopulateProcesses();
                    // An index outside 0..Count-1 makes List throw ArgumentOutOfRangeException.
                    if (_items != null) return _items[index];
                    throw new ArgumentOutOfRangeException("Process not found at index: " + index);
                }
            }
        }

        public Process this[string name]
        {
            get 
            {
                lock (_lock)
                {
                    if (_items == null) PopulateProcesses();
                    // Compares both names after StripSpacesFromString and lower-casing; List.Find
                    // returns null when nothing matches, so an unknown name gives null, not an
                    // exception.
                    if (_items != null)
                        return
                            _items.Find(
                                i =>
                                    StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() ==
                                    StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant());
                    throw new ArgumentOutOfRangeException("Process not found: " + name);
                }
            }
        }

        public IEnumerator<Process> GetEnumerator()
        {
            // Loads the list on first use, like the indexers, but without taking the lock.
            if (_items == null) PopulateProcesses();
            return _items.GetEnumerator();
        }

        System.Collections.Generic.IEnumerator<Process> IEnumerable<Process>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool Exists(int index)
        {
            // Reading Count may send the $count request; valid indexes are 0..Count-1.
            return index >= 0 && index < Count;
        }

        public bool Exists(string name)
        {
            string foundProcessName;
            return Exists(name, out foundProcessName);
        }

        public bool Exists(string name, out string foundProcessName)
        {
            foundProcessName = null;
            // Once the list is cached, the name is matched locally after stripping spaces and
            // upper-casing, and the stored spelling is handed back.
            if (_items != null)
            {
                var foundProcess =
                    _items.FirstOrDefault(
                        o => StringHelperFunctions.StripSpacesFromString(o.Name).ToUpperInvariant().Equals(StringHelperFunctions.StripSpacesFromString(name).ToUpperInvariant()));
                if (foundProcess != null)
                {
                    foundProcessName = foundProcess.Name;
                    return true;
                }
                return false;
            }
            if (_connection != null)
            {
                // Without a cached list the server is asked for that process's Name; any failure
                // leaves foundProcessName null and returns false.
                var task = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, System.Threading.CancellationToken.None,
                    "ProcessExists", "Processes('" + RESTTools.EncodeEntityNameForUrlString(name) + "')?$select=Name")
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                if ((task != null) && task.ValidateTask() && (task.ResponseParseException == null))
                {
                    foundProcessName = task.ParsedResponseValue;
                    return foundProcessName != null;
                }
            }
            return false;
        }

        public void Refresh()
        {
            // Clearing both fields makes the next read of Count, an indexer or the enumerator
            // fetch again.
            _count = null;
            _items = null;
        }

        private void PopulateProcessCount()
        {
            lock (_lock)
            {
                // Checked again inside the lock so that two threads do not both send the request.
                if (_count != null) return;
                // Set to 0 before the request, so a failed request leaves 0 cached until Refresh
                // instead of being retried.
                _count = 0;
                if (_connection != null)
                {
                    var task = RESTFactory.RunSingleGetQuery<SimpleListCountGetTask>(_connection, System.Threading.CancellationToken.None,
                        "ProcessCount", "Processes/$count?$format=text/plain")
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    if ((task != null) && task.ValidateTask())
                    {
                        // Example: a valid reply with no parse error and a parsed value of 12
                        // stores 12; a null parsed value or a parse error stores 0.
                        _count = (uint)((task.ValidateTask() && task.ResponseParseException == null) ? task.ParsedResponseValue ?? 0 : 0);
                    }
                    if (task != null) task.Dispose();
                }
            }
        }

        private void PopulateProcesses()
        {
            lock (_lock)
            {
                // Both caches must be set to skip loading; a count filled alone by
                // PopulateProcessCount does not stop the list from being loaded.
                if ((_count != null) && (_items != null)) return;
                _count = 0;
                // Set empty before the request, so a failed load leaves an empty list and a count
                // of 0 cached until Refresh.
                _items = new List<Process>(0);
                if (_connection != null)
                {
                    // The $select lists procedures, parameters, variables and data source fields,
                    // so each Process is built from this single request.
                    var task = RESTFactory.RunSingleGetQuery<ProcessListGetTask>(_connection, System.Threading.CancellationToken.None,
                        "Processes", "Processes?$select=Name,HasSecurityAccess,PrologProcedure,MetadataProcedure,DataProcedure,EpilogProcedure,DataSource,Parameters,VariablesUIData,Variables,DataSource/Type,DataSource/dataSourceNameForServer,DataSource/dataSourceNameForClient,DataSource/asciiDecimalSeparator,DataSource/asciiDelimiterChar,DataSource/asciiDelimiterType,DataSource/asciiHeaderRecords,DataSource/asciiQuoteCharacter,DataSource/asciiThousandSeparator,DataSource/query,DataSource/userName,DataSource/password")
                        .ConfigureAwait(false).GetAwaiter().GetResult();
                    if ((task != null) && task.ValidateTask() && (task.ResponseParseException == null))
                    {
                        _items = task.ParsedResponseValue ?? new List<Process>(0);
                        // The list length overwrites any count fetched earlier with $count.
                        _count = (uint)_items.Count;
                    }
                    if (task != null) task.Dispose();
                }
            }
        }

        /// <summary>
        /// Any 2xx status counts as success. The cached list and count are not touched, so call
        /// Refresh to see the change.
        /// </summary>
        public async Task<bool> Delete(string processName)
        {
            // The name is encoded for the URL, like the other calls.
            var response = await _connection.ExecuteDeleteCommandAsync($"Processes('{RESTTools.EncodeEntityNameForUrlString(processName)}')");

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// The name only picks the path; when creating, the new process's name comes from the JSON
        /// body.
        /// </summary>
        public async Task<ResponseStatus> UpdateOrCreate(string processName, string json)
        {
            if (Exists(processName))
            {
                // ActualName runs Exists again and uses the server's spelling, so the PATCH URL
                // names the process exactly as stored.
                return await UpdateExisting(ActualName(processName), json);
            }

            return await Create(json);
        }

        private async Task<ResponseStatus> Create(string json)
        {
            var response = await _connection.ExecutePostCommandAsync("Processes",
                new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

            // Only 201 Created counts as success, so any other status, even another 2xx, reports
            // failure; no earlier definition exists, so the original JSON is empty.
            var successful = (response.StatusCode == HttpStatusCode.Created);
            var body = await response.Content.ReadAsStringAsync();

            return new ResponseStatus(successful, body, "");
        }

        private async Task<ResponseStatus> UpdateExisting(string processName, string json)
        {
            // The indexer loads the full list if it is not cached; the process's definition from
            // before the PATCH is returned with the result.
            var originalJson = this[processName].OriginalJson;
            
            var response = await _connection.ExecutePatchCommandAsync($"Processes('{RESTTools.EncodeEntityNameForUrlString(processName)}')",
                new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

            // Any 2xx status counts as success here.
            var successful = response.IsSuccessStatusCode;
            var body = await response.Content.ReadAsStringAsync();

            return new ResponseStatus(successful, body, originalJson);
        }

        public async Task<ResponseStatus> ExecuteScript(string json)
        {
            var response = await _connection.ExecutePostCommandAsync("ExecuteProcess",
                new StringContent(json, System.Text.Encoding.UTF8, "application/json"));

            // Only 204 No Content counts as success; the body is read either way so that error
            // text reaches the caller.
            var successful = (response.StatusCode == HttpStatusCode.NoContent);
            var body = await response.Content.ReadAsStringAsync();

            return new ResponseStatus(successful, body, "");
        }

        private string ActualName(string processName)
        {
            if (Exists(processName, out string actualName)) return actualName;

            // Throws a plain Exception, not ArgumentException, when the name cannot be found.
            throw new Exception($"Process {processName} does not exist.");
        }

        public void Dispose()
        {
            // Only records the flag, under the same lock as the caches.
            lock (_lock)
            {
                if (!_disposed) _disposed = true;
            }
        }
    }
}
