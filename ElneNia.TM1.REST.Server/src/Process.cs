/*
 * Holds one process definition read from the server's JSON. Edits to its four scripts and its
 * security flag are tracked through the Changed flag. Execute asks the server to run the process
 * by name and returns the result. The constructor fills every value through the same tracked
 * setters that later edits use, so it must clear Changed at the end. Execute waits for the server
 * request to finish before it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// Script and security setters set Changed only when the value really differs.
    /// </summary>
    public class Process : ITrackChanges
    {
        /// <summary>
        /// May be null, since the constructor stores whatever connection it is given. Execute
        /// checks for null before it sends any request.
        /// </summary>
        private readonly RESTConnection _connection;
        private bool _hasSecurityAccess;
        private string _prologScript;
        private string _metadataScript;
        private string _dataScript;
        private string _epilogScript;

        private Process()
        {
            Changed = false;
        }

        internal Process(RESTConnection cachedConnection, JToken processJObj, 
            List<IProcessParameter> parameters, List<IProcessVariable> variables,
            List<string> variablesUIData, IProcessDatasource processDatasource) 
            : this()
        {
            _connection = cachedConnection;
            // Name has no setter, so it stays fixed after loading and always matches the process
            // name used in Execute's URL.
            Name = processJObj["Name"].ToStringValue();
            HasSecurityAccess = processJObj["HasSecurityAccess"].ToBoolValue();
            // Each script goes through its setter, so any value other than null sets Changed here.
            PrologScript = processJObj["PrologProcedure"].ToStringValue();
            MetadataScript = processJObj["MetadataProcedure"].ToStringValue();
            DataScript = processJObj["DataProcedure"].ToStringValue();
            EpilogScript = processJObj["EpilogProcedure"].ToStringValue();
            // The lists are kept by reference and not copied. A caller that still holds them can
            // change them, even though the properties expose them read-only.
            Parameters = parameters;
            Variables = variables;
            VariablesUIData = variablesUIData;
            Datasource = processDatasource;
            // Without this reset, a process loaded with, say, a non-empty PrologScript would
            // report Changed as true before anyone edited it.
            Changed = false;
            // Keeps the server JSON as it was loaded, so an update response can report the prior
            // definition.
            OriginalJson = processJObj.ToString();
        }

        public string Name { get; }
        public IReadOnlyList<IProcessVariable> Variables { get; }
        public IProcessDatasource Datasource { get; }
        public List<string> VariablesUIData { get; }

        public bool HasSecurityAccess
        {
            get => _hasSecurityAccess; 
            set
            {
                if (value != _hasSecurityAccess)
                {
                    _hasSecurityAccess = value;
                    Changed = true;
                }
            }
        }

        public string PrologScript
        {
            get => _prologScript;
            set
            {
                // String == compares content by ordinal value. Assigning equal text in a different
                // instance leaves Changed alone, but replacing null with "" counts as a change.
                if (value != _prologScript)
                {
                    _prologScript = value;
                    Changed = true;
                }
            }
        }

        public string MetadataScript
        {
            get => _metadataScript;
            set
            {
                if (value != _metadataScript)
                {
                    _metadataScript = value;
                    Changed = true;
                }
            }
        }

        public string DataScript
        {
            get => _dataScript;
            set
            {
                if (value != _dataScript)
                {
                    _dataScript = value;
                    Changed = true;
                }
            }
        }

        public string EpilogScript
        {
            get => _epilogScript;
            set
            {
                if (value != _epilogScript)
                {
                    _epilogScript = value;
                    Changed = true;
                }
            }
        }

        public AttributeValues ObjectAttributes { get; }
        /// <summary>
        /// Inside this class, only the constructor clears Changed. Once set by an edit, it stays
        /// true.
        /// </summary>
        public bool Changed { get; private set; }
        public IReadOnlyList<IProcessParameter> Parameters { get; }
        public string OriginalJson { get; }

        public void Refresh()
        {
        }

        public bool Compile(Dictionary<string, string> parameters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The stopwatch result is never read, so timing has no effect on the outcome.
        /// </summary>
        public ProcessExecuteResponse Execute(
            List<KeyValuePair<string, string>> parameters, bool sendAsyncRequest = false)
        {
            if (_connection != null)
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                // The entity name is URL-encoded inside the quoted key, so a name with special
                // characters still addresses one process. GetAwaiter().GetResult() blocks the
                // calling thread until the POST completes.
                var task = RESTFactory.RunSinglePostQuery<List<KeyValuePair<string, string>>, ProcessExecutePostTask>(
                    _connection, 
                    System.Threading.CancellationToken.None,
                    "ProcessExecute", 
                    "Processes('" + RESTTools.EncodeEntityNameForUrlString(Name) + "')/tm1.Execute", 
                    parameters,
                    sendAsyncRequest: sendAsyncRequest)
                    .ConfigureAwait(false).GetAwaiter().GetResult();

                stopwatch.Stop();
                
                // A null task or parsed value becomes a generic failure response, not an
                // exception.
                return task?.ParsedResponseValue ?? new ProcessExecuteResponse(false, "Execution of process '" + Name + "' failed: please see error log for more details.");
            }
            // Without a connection, no request is sent, and the result names the missing
            // connection as the cause.
            return new ProcessExecuteResponse(false, "Execution of process '" + Name + "' failed: Not connected to server.");
        }

        public void Save()
        {
            throw new NotImplementedException("Save is not yet implemented.");
        }
    }
}
