using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API
{
    /// <summary>
    /// Anaplan API Communication class
    /// </summary>
    public class AnaplanAPI : IAnaplanAPI, IDisposable
    {
        /// <summary>
        /// One lock object is shared by every instance, so the caches of separate instances are
        /// serialized against each other as well.
        /// </summary>
        private static readonly object Lock = new object();

        private readonly ILogger _logger;
        /// <summary>
        /// Maps a workspace ID to the data center name it lives in, so each workspace is looked up
        /// over the network only once until the cache is reset.
        /// </summary>
        private readonly Dictionary<string, string> _workspaceDataCenterMappings = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by data center name. It never holds an entry for the address of the main
        /// connection, because calls to that data center reuse the main connection.
        /// </summary>
        private readonly Dictionary<string, AnaplanConnection> _cachedDataCenterConnections = new Dictionary<string, AnaplanConnection>();
        private readonly AnaplanConnection _connection;

        private bool _disposed;
        private string _customerGuid;

        #region CTOR

        /// <summary>
        /// The handler attached here is what clears the cached data center connections and
        /// workspace mappings whenever the main connection's state changes. Dispose removes it
        /// again.
        /// </summary>
        public AnaplanAPI(AnaplanConnection connection,
            ILogger logger
        )
        {
            _logger = logger;
            _connection = connection;
            _connection.ConnectionStateChanged += OnConnectionStatusChanged;
        }

        #endregion

        #region Power ToolBelt APIs

        /// <summary>
        /// Retrieves the information for the active user.
        /// </summary>
        /// <returns>Information for the active user.</returns>
        public UserInformation GetActiveUser()
        {
            try
            {
                // This goes through the main connection and not a data center connection, because
                // the active user does not belong to any one workspace.
                var response = _connection.ExecuteGetCommandAsync($"/extensions/0/3/user").ConfigureAwait(false).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    // A success response whose body deserializes to null is returned as null. The
                    // exception is thrown only for non-success status codes.
                    return JsonConvert.DeserializeObject<UserInformation>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException("Unable to retrieve the active user because the following error occurred.", e);
            }

            // This is reached only when the request completed with a non-success status. Transport
            // and parsing errors are wrapped by the catch above instead.
            throw new RESTException("Unable to retrieve the active user.");
        }

        /// <summary>
        /// Retrieves the state of the feature flags
        /// </summary>
        /// <returns>Feature flag states for the supported features</returns>
        public SupportedFeatures GetSupportedFeatures()
        {
            try
            {
                // The customer GUID is cached. Because the connection-state handler clears it, a
                // reconnect fetches it again.
                var customerGuid = GetCustomerGuid();

                // The three flag requests run one after another. If any one of them fails, the
                // whole call fails, even when the other two flags were read successfully.
                var backupResponse = _connection.ExecuteGetCommandAsync($"/a/feature-access-control-service/{customerGuid}/features/workbookbackup.officeaddin.flag/")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                var writeBackResponse = _connection.ExecuteGetCommandAsync($"/a/feature-access-control-service/{customerGuid}/features/writeback.officeaddin.flag/")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                var excelVersionResponse = _connection.ExecuteGetCommandAsync($"/a/feature-access-control-service/{customerGuid}/features/excelversionsupport.officeaddin.flag/")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (backupResponse.IsSuccessStatusCode && writeBackResponse.IsSuccessStatusCode && excelVersionResponse.IsSuccessStatusCode)
                {
                    var backupResult = JsonConvert.DeserializeObject<GetFeatureFlagResult>(backupResponse.Content.ReadAsStringAsync().Result);
                    var writeBackResult = JsonConvert.DeserializeObject<GetFeatureFlagResult>(writeBackResponse.Content.ReadAsStringAsync().Result);
                    var excelVersionResult = JsonConvert.DeserializeObject<GetFeatureFlagResult>(excelVersionResponse.Content.ReadAsStringAsync().Result);

                    // The version flag's value carries a JSON document, and its text is parsed
                    // below as SupportedFeatures. A missing value gives empty version lists
                    // instead of an error.
                    string jsonResult = excelVersionResult?.Value?.ToString() ?? null;

                    var supportedExcelVersions = jsonResult == null
                        ? new SupportedFeatures
                            {
                                SupportedAddInVersions = new List<AddInVersion>(),
                                DeprecatedAddInVersions = new List<AddInVersion>(),
                                EolAddInVersions = new List<AddInVersion>()
                            }
                        : JsonConvert.DeserializeObject<SupportedFeatures>(jsonResult);

                    // If the flag value is the JSON literal null, deserialization yields null.
                    // Null is then returned without the two boolean flags being set.
                    if (supportedExcelVersions != null)
                    {
                        // The cast throws when the flag value is present but is not a boolean, and
                        // the catch wraps that into a RESTException.
                        supportedExcelVersions.OfficeAddInBackupEnabled = (bool)(backupResult?.Value ?? false);
                        supportedExcelVersions.OfficeAddInWriteBackEnabled = (bool)(writeBackResult?.Value ?? false);
                    }

                    return supportedExcelVersions;
                }
            }
            catch (Exception e)
            {
                throw new RESTException("Unable to retrieve the supported features settings because the following error occurred.", e);
            }

            throw new RESTException("Unable to retrieve the supported features settings.");
        }
        #endregion

        #region Anaplan APIs

        /// <summary>
        /// Retrieves a list of workspaces that are available to the authenticated user.
        /// </summary>
        /// <returns>List of workspaces that are available to the authenticated user.</returns>
        public List<Workspace> GetWorkspaces()
        {
            try
            {
                var response = _connection.ExecuteGetCommandAsync("/extensions/0/3/workspaces").ConfigureAwait(false).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    // A null body gives an empty list, so callers can tell "no workspaces" apart
                    // from a failed request, which throws.
                    return JsonConvert.DeserializeObject<GetWorkspacesResult>(response.Content.ReadAsStringAsync().Result)?.Workspaces ?? new List<Workspace>();
                }
            }
            catch (Exception e)
            {
                throw new RESTException("Unable to retrieve workspaces because the following error occurred.", e);
            }

            throw new RESTException("Unable to retrieve workspaces.");
        }

        /// <summary>
        /// Retrieves a list of models from the specified workspace.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace.</param>
        /// <returns>List of models from the specified workspace.</returns>
        public List<AnaplanModel> GetModels(string workspaceId)
        {
            try
            {
                // Resolving the data center connection may itself make a workspace lookup on the
                // main connection before the models request is sent.
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GetModelsResult>(response.Content.ReadAsStringAsync().Result)?.Models ?? new List<AnaplanModel>();
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve models for workspace '{workspaceId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve models for workspace '{workspaceId}'.");
        }

        /// <summary>
        /// Gets the specified module in the specified workspace and model.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace.</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <returns>List of modules.</returns>
        public List<AnaplanModule> GetModules(string workspaceId, string modelId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GetModulesResult>(response.Content.ReadAsStringAsync().Result)?.Modules ?? new List<AnaplanModule>();
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve modules for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve modules for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Re-calculates a specific module.
        ///
        /// Give the module ID to re-calculate the module, the API responses with a task ID.
        /// Use this to check the status of the re-calculation.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace</param>
        /// <param name="modelId">The tenant ID for the model</param>
        /// <param name="moduleId">The tenant ID for the module</param>
        /// <returns>Unique task ID to check the status of the re-calculation.</returns>
        public RefreshModuleResult RefreshModule(string workspaceId, string modelId, string moduleId)
        {
            try
            {
                // The refresh endpoint takes an empty body. The result carries the task ID that is
                // used to follow the recalculation.
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecutePostCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/refresh", new StringContent(""))
                    .ConfigureAwait(false).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<RefreshModuleResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to refresh module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Gets the specified module in the specified workspace and model.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace.</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <param name="moduleId">The tenant ID for the module.</param>
        /// <returns>Module details.</returns>
        public AnaplanModule GetModule(string workspaceId, string modelId, string moduleId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<AnaplanModule>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Gets the module's dimension details.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <param name="moduleId">The tenant ID for the module.</param>
        /// <returns>List of dimension details.</returns>
        public List<Dimension> GetModuleDimensions(string workspaceId, string modelId, string moduleId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/dimensions")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                // A null deserialization result becomes an empty list, the same as with modules
                // and models.
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<GetModuleDimensionsResult>(response.Content.ReadAsStringAsync().Result)?.Dimensions ?? new List<Dimension>();
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve dimensions for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve dimensions for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Gets the specific dimension detail.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <param name="moduleId">The tenant ID for the module.</param>
        /// <param name="dimensionId">The tenant ID for the dimension.</param>
        /// <returns>Specific dimension detail.</returns>
        public DimensionDetail GetModuleDimension(string workspaceId, string modelId, string moduleId, string dimensionId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/dimensions/{dimensionId}")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<DimensionDetail>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve dimension '{dimensionId}' for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve dimension '{dimensionId}' for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Gets the line items of a specified module.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <returns>List of line items.</returns>
        public GetModuleLineItemsResult GetModuleLineItems(string workspaceId, string modelId, string moduleId, int limit, int offset)
        {
            try
            {
                // A limit or offset of zero or less is left out, so the service applies its own
                // defaults. For example, limit 50 with offset 0 gives "?limit=50".
                var queryString = ConstructFetchQueryStringParameters(limit, offset);
                queryString = string.IsNullOrWhiteSpace(queryString) ? "" : "?" + queryString;
                // The query string is appended after a trailing slash, which gives paths such as
                // ".../lineitems/?limit=50".
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/lineitems/{queryString}")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GetModuleLineItemsResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve line items for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve line items for module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Gets the list items of a specified dimension.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID for the workspace</param>
        /// <param name="modelId">The tenant ID for the model.</param>
        /// <param name="moduleId">The tenant ID for the module.</param>
        /// <param name="dimensionId">The tenant ID for the dimension</param>
        /// <returns>List of line items.</returns>
        public GetDimensionMembersResult GetDimensionMembers(string workspaceId, string modelId, string moduleId, string dimensionId, int limit, int offset)
        {
            try
            {
                var queryString = ConstructFetchQueryStringParameters(limit, offset);
                queryString = string.IsNullOrWhiteSpace(queryString) ? "" : "?" + queryString;
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/dimensions/{dimensionId}/members/{queryString}")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GetDimensionMembersResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve dimension members for dimension '{dimensionId}' in module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve dimension members for dimension '{dimensionId}' in module '{moduleId}' in model '{modelId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Each module in Anaplan has a predefined, canonical order for its line items.
        /// The Data APIs respect the canonical order of the module when columns are not explicitly specified.
        /// You can run queries to change the order that returns this data.
        ///
        /// The API responses with a task ID that uniquely identifies the query.
        /// Use this to check the status of the query and return the data in a paged format.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID of the workspace.</param>
        /// <param name="modelId">The tenant ID of the model to which the specified module belongs.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <param name="moduleQueryRequest">Request object to a module's module.</param>
        /// <returns>Unique task ID that identifies the query.</returns>
        public ModuleQueryResult RunModuleQuery(string workspaceId, string modelId, string moduleId, ModuleQueryRequest moduleQueryRequest)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecutePostCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/query", new StringContent(JsonConvert.SerializeObject(moduleQueryRequest), Encoding.UTF8, "application/json"))
                    .ConfigureAwait(false).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<ModuleQueryResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to execute query for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to execute query for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Check the status of the query identified by the given ID.
        ///
        /// When the status is COMPLETE, use the get module query data call to retrieve the module data that results from the query.
        /// Query results expire after 24 hours and require regeneration.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID of the workspace.</param>
        /// <param name="modelId">The tenant ID of the model to which the specified module belongs.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <param name="queryId">Unique task ID that identifies the query being processed in the system.</param>
        /// <returns>Query results expire after 24 hours and require regeneration.</returns>
        public ModuleQueryStatus GetModuleQueryStatus(string workspaceId, string modelId, string moduleId, string queryId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/query/{queryId}/status")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<ModuleQueryStatus>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to get query '{queryId}' status for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to get query '{queryId}' status for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Retrieve the data generated by the query identified by the given query ID. Get query data supports the limit and offset query parameters.
        ///
        /// Retrieve the module data that results from the query and return the data in a paged format.
        /// Query results expire after 24 hours and require regeneration.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID of the workspace.</param>
        /// <param name="modelId">The tenant ID of the model to which the specified module belongs.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <param name="queryId">Unique task ID that identifies the query being processed in the system.</param>
        /// <param name="limit">(OPTIONAL) The maximum number of objects that Anaplan includes in the response to your request. Minimum value is 0 and maximum value is 100,000.</param>
        /// <param name="offset">(OPTIONAL) The number of objects that the response to your request excludes from the beginning of the list of retrieved objects. Minimum value is 0 and maximum value is 100,000.</param>
        /// <returns>Row and header information of the query result.</returns>
        public GetModuleQueryDataResult GetModuleQueryData(string workspaceId, string modelId, string moduleId, string queryId, int limit, int offset)
        {
            try
            {
                var queryString = ConstructFetchQueryStringParameters(limit, offset);
                queryString = string.IsNullOrWhiteSpace(queryString) ? "" : "?" + queryString;
                // Unlike the line item and member paths, there is no slash before the query string
                // here, for example ".../result/paged?limit=100&offset=200".
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/query/{queryId}/result/paged{queryString}")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GetModuleQueryDataResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to get query '{queryId}' data for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to get query '{queryId}' data for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Write data back to Anaplan in JSON format. Optimized data mutation submits data, then iterates through dimensions and finds new cells.
        /// Mutation also submits model level operations and reports per data, column, and row.
        ///
        /// The API responses with a task ID that uniquely identifies the request.
        /// Use this to check the status of the request and return the status in a paged format.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID of the workspace.</param>
        /// <param name="modelId">The tenant ID of the model to which the specified module belongs.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <param name="request">POST Mutation Request that identifies the module.</param>
        /// <returns></returns>
        public PostMutationResult PostMutation(string workspaceId, string modelId, string moduleId, PostMutationRequest request)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecutePostCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/mutation/paged?submit=True",
                        new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"))
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<PostMutationResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to execute mutation for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to execute mutation for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }

        /// <summary>
        /// Check the status of the mutation identified by the given ID.
        ///
        /// (DEPRECATED) Check the status of the mutation that returns the report in a paged format. Use GET Mutation Status instead.
        /// </summary>
        /// <param name="workspaceId">The tenant GUID of the workspace.</param>
        /// <param name="modelId">The tenant ID of the model to which the specified module belongs.</param>
        /// <param name="moduleId">The tenant Id for the module.</param>
        /// <param name="queryId">Unique task ID that identifies the mutation ID returned by the post mutation call</param>
        /// <returns></returns>
        public PostMutationStatusResult GetPostMutationStatus(string workspaceId, string modelId, string moduleId, string queryId)
        {
            try
            {
                var response = GetWorkspaceDataCenterConnection(workspaceId)
                    .ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/models/{modelId}/modules/{moduleId}/mutation/{queryId}/status?includeMetrics=true&limit=0")
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<PostMutationStatusResult>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to get mutation '{queryId}' status for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to get mutation '{queryId}' status for module '{moduleId}' for workspace '{workspaceId}' and model '{modelId}'.");
        }
        #endregion

        public void Dispose()
        {
            // Disposal is idempotent. A second call still takes the lock but finds _disposed
            // already set and does nothing more.
            lock (Lock)
            {
                if (_disposed == false)
                {
                    if (_connection != null)
                    {
                        _connection.ConnectionStateChanged -= OnConnectionStatusChanged;
                    }
                    // This disposes every per-data-center connection that was created from the
                    // main connection. The main connection itself is not disposed here.
                    ResetCacheAfterConnectionStateChange();
                }
                _disposed = true;
            }
        }

        #region Helper Methods
        private void OnConnectionStatusChanged(object sender, EventArgs e)
        {
            // Events whose arguments are of another type are ignored, so the caches are kept.
            if (e is ConnectionStatusChangedEventArgs connectionStatusChanged)
            {
                _logger.LogInformation($"Anaplan connection state changed: {connectionStatusChanged.ConnectionStatus}.");
                ResetCacheAfterConnectionStateChange();
            }
        }

        /// <summary>
        /// Returns the main connection when the workspace is on the main connection's own data
        /// center. Otherwise it returns a cached per-data-center connection and creates it on first
        /// use. It throws when no data center name can be resolved.
        /// </summary>
        private AnaplanConnection GetWorkspaceDataCenterConnection(string workspaceId)
        {
            var datacenterName = GetDataCenterForWorkspace(workspaceId);
            if (datacenterName == null) throw new RESTException($"Failed to retrieve workspace data center for: {workspaceId}.");

            // The comparison uses the data center name, so the main connection's configured
            // address has to have the same form as the data center names the workspace lookup
            // returns.
            if (_connection.Configuration.Address.Equals(datacenterName))
            {
                return _connection;
            }

            // This check runs outside the lock. AddDataCenterConnection checks again under the
            // lock, so a concurrent add does not throw on a duplicate key.
            if (!_cachedDataCenterConnections.ContainsKey(datacenterName))
            {
                AddDataCenterConnection(datacenterName);
            }

            return _cachedDataCenterConnections[datacenterName];
        }

        /// <summary>
        /// On a cache miss the workspace is fetched from the main connection. A workspace without a
        /// data center makes this throw a NullReferenceException, not a RESTException.
        /// </summary>
        private string GetDataCenterForWorkspace(string workspaceId)
        {
            if (!_workspaceDataCenterMappings.ContainsKey(workspaceId))
            {
                AddWorkspaceDataCenter(workspaceId, GetWorkspace(workspaceId).DataCenter.Name);
            }

            return _workspaceDataCenterMappings[workspaceId];
        }

        private Workspace GetWorkspace(string workspaceId)
        {
            try
            {
                // Workspace lookups always go through the main connection, because the workspace's
                // data center is not known yet at this point.
                var response = _connection.ExecuteGetCommandAsync($"/extensions/0/3/workspaces/{workspaceId}/").ConfigureAwait(false).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Workspace>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                throw new RESTException($"Unable to retrieve workspace '{workspaceId}' because the following error occurred.", e);
            }

            throw new RESTException($"Unable to retrieve workspace '{workspaceId}'.");
        }

        /// <summary>
        /// Associates the workspace with the datacenter name.
        /// </summary>
        /// <param name="workspaceId">Tenant ID of the workspace.</param>
        /// <param name="dataCenterId">Data Center ID.</param>
        private void AddWorkspaceDataCenter(string workspaceId, string dataCenterId)
        {
            lock (Lock)
            {
                // This is checked again under the lock because another caller may have added the
                // same workspace after the unlocked check in GetDataCenterForWorkspace.
                if (!_workspaceDataCenterMappings.ContainsKey(workspaceId))
                {
                    _workspaceDataCenterMappings.Add(workspaceId, dataCenterId);
                }
            }

            // The connection is created eagerly, so the lookup right after this finds it already
            // cached.
            AddDataCenterConnection(dataCenterId);
        }

        /// <summary>
        /// Adds a cached connection to the client to communicate with the datacenter represented by the datacenter id.
        /// </summary>
        /// <param name="dataCenterId">Data Center ID.</param>
        private void AddDataCenterConnection(string dataCenterId)
        {
            lock (Lock)
            {
                // No connection is cached for the main connection's own address, because that data
                // center is served by _connection directly.
                if (!_cachedDataCenterConnections.ContainsKey(dataCenterId) && _connection.Configuration.Address != dataCenterId)
                {
                    // The new connection is built from the main connection and pointed at the data
                    // center. It is owned and disposed by this class on reset.
                    _cachedDataCenterConnections.Add(dataCenterId, new AnaplanConnection(_connection, dataCenterId));
                }
            }
        }

        private void ResetCacheAfterConnectionStateChange()
        {
            lock (Lock)
            {
                _customerGuid = null;
                // ToList takes a snapshot of the values before the connections are disposed and
                // the dictionary is cleared.
                _cachedDataCenterConnections.Values.ToList().ForEach(cxn => cxn.Dispose());
                _cachedDataCenterConnections.Clear();
                _workspaceDataCenterMappings.Clear();
            }
        }

        private string GetCustomerGuid()
        {
            // A blank token is never cached, so every call retries until a non-blank value comes
            // back.
            if (string.IsNullOrWhiteSpace(_customerGuid))
            {
                _customerGuid = _connection.GetCustomerToken();
            }

            return _customerGuid;
        }

        private string ConstructFetchQueryStringParameters(int limit = 0, int offset = 0)
        {
            var parameters = new List<string>(2);

            // Only specify limit or offset if the values are greater than 0.
            // This allows us to control the default values that Anaplan uses when these parameters do not exist
            // on the http request - as opposed to forcing 0, 0 as the default values.
            if (limit > 0)
            {
                parameters.Add($"limit={limit}");
            }

            if (offset > 0)
            {
                parameters.Add($"offset={offset}");
            }

            return string.Join("&", parameters);
        }

        #endregion
    }

    /// <summary>
    /// Matches the feature flag response body. Value is left untyped because it holds a boolean for
    /// on/off flags and a JSON document for the version flag.
    /// </summary>
    class GetFeatureFlagResult
    {
        [JsonProperty("name")]
        public string ID { get; set; }
        [JsonProperty("type")]
        public Model.Enums.DataType Type { get; set; }
        [JsonProperty("value")]
        public object Value { get; set; }
    }
}
