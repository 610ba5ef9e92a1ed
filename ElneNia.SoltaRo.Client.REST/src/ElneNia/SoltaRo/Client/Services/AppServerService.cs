using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Client.REST.Utils;
using ElneNia.SoltaRo.Client.Utils;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Discovery;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Client.Services
{
    /// <summary>
    /// This service represents is a central node for services that access the database server.
    /// </summary>
    public class AppServerService : IAppServerService
    {
        private readonly ILogger _logger;
        private readonly IConnection _connection;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="configuration">Server connection configuration.</param>
        /// <param name="debugLogging">Should debug and trace information be logged?</param>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public AppServerService(IConnectionConfiguration configuration, bool debugLogging)
        {
           // Logs are written under the Logs folder of the base directory, using the layout token
           // that the logging utility receives.
           _logger = LogUtils.CreateClientLogger("${baseDir}/Logs/");
            LogUtils.SetLoggerState(debugLogging);

            // This constructor always uses a bearer-token connection built from the configuration.
            // Use the other constructor to supply a different IConnection.
            _connection = new BearerTokenClientConnection(_logger, configuration);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger">Logger instance to use.</param>
        /// <param name="connection">An instance of an IConnection to use.</param>
        public AppServerService(ILogger logger, IConnection connection)
        {
            // Both arguments are stored as given, with no null checks, so a null here fails on
            // first use rather than at construction.
            _logger = logger;
            _connection = connection;
        }

        /// <summary>
        /// This property provides access to the API server Url.
        /// </summary>
        public string AppServerUrl => _connection.Url;

        /// <summary>
        /// This method pings the TM1 API server and returns a flag indicating if the ping request was successful.
        /// </summary>
        /// <returns>Flag indicating if the ping request was successful.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public bool PingApiServer()
        {
            var pingTask = new GetSoltaRoPingTask(_logger, _connection, "Ping");
            // The sync-over-async pattern used throughout blocks the caller until the request
            // completes. ConfigureAwait(false) stops the continuation from needing the caller's
            // synchronization context, which lowers the risk of deadlock when called from a UI
            // thread.
            var pingTaskResult = new GetSoltaRoPingTaskResult(_logger, pingTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
            var validPing = pingTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult(); 
            // A ping counts as successful only when validation passes and no response exception
            // was recorded. A validated result that still carries an exception reports false.
            return validPing && pingTaskResult.ResponseException == null;
        }


        /// <summary>
        /// This method gets the OLAP (Cognos TM1) Server Configuration Information.
        /// </summary>
        /// <returns>TM1 Server configuration information.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public OLAPServerConfigDto GetOLAPServerInfo()
        {
            var olapServerConfigTask = new GetSoltaRoOLAPServerInfoTask(_logger, _connection, "AppServerInfo");
            var olapServerConfigTaskResult = new GetSoltaRoOLAPServerInfoTaskResult(_logger, olapServerConfigTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // Null is returned when the result fails validation. Otherwise the parsed
            // configuration is returned.
            return olapServerConfigTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? olapServerConfigTaskResult.ResponseParser.ParseResponse(olapServerConfigTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method gets the Relational Server Configuration Information.
        /// </summary>
        /// <returns>Relational Server configuration information.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public RelationalServerConfigDto GetRelationalServerInfo()
        {
            var relationalServerConfigTask = new GetSoltaRoRelationalServerInfoTask(_logger, _connection, "AppServerInfo");
            var relationalServerConfigTaskResult = new GetSoltaRoRelationalServerInfoTaskResult(_logger, relationalServerConfigTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // The same endpoint name as the OLAP info call is used, but a relational-specific task
            // and result type select and parse the response.
            return relationalServerConfigTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? relationalServerConfigTaskResult.ResponseParser.ParseResponse(relationalServerConfigTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method gets all the SoltaRo Cubes.
        /// </summary>
        /// <returns>List of CubeDefinitionDto objects.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<CubeDefinitionDto> GetAllSoltaRoCubes()
        {
            var cubesTask = new GetAllSoltaRoCubesTask(_logger, _connection, "AllSoltaRoCubes");
            var cubesTaskResult = new GetAllSoltaRoCubesTaskResult(_logger, cubesTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            return cubesTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? cubesTaskResult.ResponseParser.ParseResponse(cubesTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method gets a SoltaRo Cube template for the specified SoltaRo Cube. This is a new SoltaRo Cube definition
        /// if not found.
        /// </summary>
        /// <returns>SoltaRoCubeDto objects template.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public SoltaRoCubeDto GetSoltaRoCubeTemplate(string cubeName)
        {
            var soltaRoCubeTask = new GetSoltaRoCubeTemplateTask(_logger, _connection, "GetCubeTemplate", cubeName);
            var soltaRoCubeTaskResult = new GetSoltaRoCubeTaskResult(_logger, soltaRoCubeTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
            // Null means the result failed validation. By the summary, a cube that is not found
            // yields a new template rather than null.
            return soltaRoCubeTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? soltaRoCubeTaskResult.ResponseParser.ParseResponse(soltaRoCubeTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method creates a new SoltaRo Cube if it doesn't exist and updates an existing
        /// SoltaRo Cube if it does exist.
        /// </summary>
        /// <param name="cube">SoltaRoCube object to save.</param>
        /// <returns>SoltaRoCubeDto object.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public SoltaRoCubeDto PutSoltaRoCube(SoltaRoCubeDto cube)
        {      
            var request = new PostSoltaRoCubeTaskRequest(_logger);
            // The body must be created before ValidateRequest, which checks the serialized body.
            request.CreateRequestBody(cube);

            if (request.ValidateRequest())
            {
                var soltaRoCubeTask = new PostSoltaRoCubeTask(_logger, _connection, "AddOrUpdateCube",  request.RequestBody);
                var soltaRoCubeTaskResult = new GetSoltaRoCubeTaskResult(_logger, soltaRoCubeTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (soltaRoCubeTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // A Created response means the server built a new cube, so its parsed body is
                    // returned. Any other validated status returns the caller's own cube object
                    // unchanged, not a server copy.
                    return soltaRoCubeTaskResult.ResponseMessage.StatusCode == HttpStatusCode.Created ? soltaRoCubeTaskResult.ResponseParser.ParseResponse(soltaRoCubeTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : cube;
                }
            }

            // Null is returned both when the request body fails validation and when the server
            // result fails validation, so callers cannot tell the two apart.
            return null;
        }

        /// <summary>
        /// This method gets the entry groups for the specified cube.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>List of entry group names ordered by display order.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<string> GetEntryGroups(string cubeName)
        {
            var entryGroupsTask = new GetAllSoltaRoCubeGroupsTask(_logger, _connection, "AllSoltaRoCubeGroups", cubeName);
            var entryGroupsTaskResult = new GetAllSoltaRoCubeGroupsTaskResult(_logger, entryGroupsTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            if (entryGroupsTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
            {
                var groups = entryGroupsTaskResult.ResponseParser.ParseResponse(entryGroupsTaskResult).ConfigureAwait(false).GetAwaiter().GetResult();
                // OrderBy is a stable sort, so groups sharing a DisplayOrder keep the order the
                // server sent them in. For example, orders 2, 1, 1 for A, B, C give B, C, A. If
                // groups is null, this line throws.
                return groups.OrderBy(group => group.DisplayOrder).Select(group => group.Name).ToList();
            }

            // Null here means the result failed validation. An empty list means the cube has no
            // groups.
            return null;
        }

        /// <summary>
        /// This method deletes a group from the SoltaRo Cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="groupName">Name of the group to delete.</param>
        public void DeleteEntryGroup(string cubeName, string groupName)
        {
            var groupDeleteTask = new DeleteSoltaRoCubeGroupTask(_logger, _connection, "DeleteCubeGroup", cubeName, groupName);
            var groupDeleteTaskResult = new DeleteTaskResult(_logger, groupDeleteTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // The validation outcome is discarded, so this method returns normally whether or not
            // the delete succeeded, unless ValidateResult itself throws.
            groupDeleteTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This method writes an entry group to the SoltaRo Cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="groupName">Name of the group to write.</param>
        /// <param name="displayOrder">Position of the group with respect to other groups.</param>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public EntryGroupDto PutEntryGroup(string cubeName, string groupName, byte displayOrder)
        {
            var request = new PostSoltaRoCubeGroupTaskRequest(_logger);
            // DisplayOrder is a byte, so positions range from 0 to 255.
            var group = new EntryGroupDto { Name = groupName, DisplayOrder = displayOrder };
            request.CreateRequestBody(group);

            if (request.ValidateRequest())
            {                     
                var groupSaveTask = new PostSoltaRoCubeGroupTask(_logger, _connection, "AddOrUpdateCubeGroup", cubeName, request.RequestBody);
                var groupSaveTaskResult = new GetSoltaRoCubeGroupTaskResult(_logger, groupSaveTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (groupSaveTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // As with cubes, only a Created response returns the server's parsed group.
                    // Otherwise the locally built group is returned.
                    return groupSaveTaskResult.ResponseMessage.StatusCode == HttpStatusCode.Created ? groupSaveTaskResult.ResponseParser.ParseResponse(groupSaveTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : group;
                }
            }

            // Null covers both a rejected request body and a failed result validation.
            return null;
        }

        /// <summary>
        /// This method gets the entry suffixes for the specified cube.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <returns>List of EntrySuffixDto objects.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<EntrySuffixDto> GetEntrySuffixes(string cubeName)
        {
            var suffixesTask = new GetAllSoltaRoCubeSuffixesTask(_logger, _connection, "AllSoltaRoCubeSuffixes", cubeName);
            var suffixesTaskResult = new GetAllSoltaRoCubeSuffixesTaskResult(_logger, suffixesTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // Null means the result failed validation. An empty list means no suffixes are
            // configured.
            return suffixesTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? suffixesTaskResult.ResponseParser.ParseResponse(suffixesTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method deletes an entry suffix from the SoltaRo Cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="suffixId">ID of the suffix to delete.</param>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public void DeleteEntrySuffix(string cubeName, string suffixId)
        {
            var suffixDeleteTask = new DeleteSoltaRoCubeSuffixTask(_logger, _connection, "DeleteCubeSuffix", cubeName, suffixId);
            var suffixDeleteTaskResult = new DeleteTaskResult(_logger, suffixDeleteTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // The validation outcome is ignored, so a failed suffix delete does not surface to the
            // caller here.
            suffixDeleteTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This method writes an entry suffix to the SoltaRo Cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="entrySuffix">EntrySuffixDto object to save.</param> 
        /// <returns>EntrySuffixDto object.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public EntrySuffixDto PutEntrySuffix(string cubeName, EntrySuffixDto entrySuffix)
        {
            var request = new PostSoltaRoCubeSuffixTaskRequest(_logger);
            request.CreateRequestBody(entrySuffix);

            if (request.ValidateRequest())
            {                     
                var suffixSaveTask = new PostSoltaRoCubeSuffixTask(_logger, _connection, "AddOrUpdateCubeSuffix", cubeName, request.RequestBody);
                var suffixSaveTaskResult = new GetSoltaRoCubeSuffixTaskResult(_logger, suffixSaveTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (suffixSaveTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Created returns the server's parsed suffix. Any other validated status
                    // returns the same entrySuffix instance that was passed in.
                    return suffixSaveTaskResult.ResponseMessage.StatusCode == HttpStatusCode.Created ? suffixSaveTaskResult.ResponseParser.ParseResponse(suffixSaveTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : entrySuffix;
                }
            }

            return null;
        }

        /// <summary>
        /// This method resets an entry suffix in the SoltaRo Cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="suffixId">ID of the suffix to reset.</param>
        /// <exception cref="ArgumentException">Exception detailing the failure if unable to reset the suffix.</exception>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public void ResetEntrySuffixCounter(string cubeName, string suffixId)
        {
            var suffixResetTask = new PostSoltaRoCubeSuffixResetTask(_logger, _connection, "ResetCubeSuffix", cubeName, suffixId);
            // The raw response is checked directly instead of through a result wrapper, because
            // the only outcome that matters is the status code.
            var suffixResetTaskResult = suffixResetTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult();

            // Only 204 No Content is treated as success. Any other status, including 200 OK,
            // throws.
            if (suffixResetTaskResult.StatusCode != HttpStatusCode.NoContent)
            {
                throw new ArgumentException("Failed to reset the suffix counter.");
            }
        }

        /// <summary>
        /// This method gets all names of the OLAP Server SoltaRo Cubes.
        /// </summary>
        /// <returns>List of strings containing the OLAP Server SoltaRo Cube names.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<string> GetAllOLAPServerCubeNames()
        {
            var cubeNamesTask = new GetAllSoltaRoOLAPCubeNamesTask(_logger, _connection, "AllTM1CubeNames");
            var cubeNamesTaskResult = new GetAllSoltaRoOLAPCubeNamesTaskResult(_logger, cubeNamesTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            return cubeNamesTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? cubeNamesTaskResult.ResponseParser.ParseResponse(cubeNamesTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }


        /// <summary>
        /// This method validate member names.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="members">Member query parameters.</param>
        /// <param name="includeAttributes">Flag indicating if attributes should be included in the response.</param>
        /// <param name="validateAgainstConfig">Flag indicating if validate should validate against the cube configuration.</param>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        /// <exception cref="ArgumentException">Exception detailing the failure when validation failed.</exception>
        public List<SoltaRoValidateMemberResultDto> ValidateSoltaRoMemberNames(string cubeName, List<SoltaRoValidateMemberQueryDto> members, bool includeAttributes, bool validateAgainstConfig)
        {
            var request = new PostSoltaRoValidateMembersTaskRequest(_logger);
            request.CreateRequestBody(members);

            if (request.ValidateRequest())
            {
                var soltaRoValidateMembersTask = new PostSoltaRoValidateMembersTask(_logger, _connection, "AddOrUpdateUser", cubeName, includeAttributes, validateAgainstConfig, request.RequestBody);
                var soltaRoValidateMembersTaskResult = new GetSoltaRoValidateMembersResponseTaskResult(_logger, soltaRoValidateMembersTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                
                // Only 200 OK yields parsed results. Any other status throws, a server that cannot
                // validate (4xx, 5xx) included, rather than returning null.
                if (soltaRoValidateMembersTaskResult.ResponseMessage.StatusCode == HttpStatusCode.OK)
                {
                    return soltaRoValidateMembersTaskResult.ResponseParser.ParseResponse(soltaRoValidateMembersTaskResult).ConfigureAwait(false).GetAwaiter().GetResult();                        
                }
                throw new ArgumentException("Failed to validate elements.");
            }
            else
            {
                // A request body that fails validation throws, unlike the cube, group and suffix
                // saves, which return null in that case.
                throw new ArgumentException("Failed to validate elements.");
            }
        }

        /// <summary>
        /// This method disconnects from the SoltaRo Server.
        /// </summary>
        public void Disconnect()
        {
            // After credentials are cleared, later requests on this connection go out without them
            // until SetUserCredentials is called again.
            _connection.ClearCredentials();
        }

        /// <summary>
        /// This method is used to set the application user credentials used in SoltaRo Server requests.
        /// </summary>
        /// <param name="userName">Name of user.</param>
        /// <param name="password">Password for the user.</param>
        public void SetUserCredentials(string userName, string password)
        {
            // Credentials are held by the shared connection, so they apply to every subsequent
            // call made through this service.
            _connection.SetCredentials(userName, password);
        }

        /// <summary>
        /// This method gets the SoltaRo user.
        /// </summary>
        /// <returns>SoltaRoUserDto object.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public SoltaRoUserDto WhoAmI()
        {
            var userTask = new GetSoltaRoWhoAmITask(_logger, _connection, "WhoAmI");
            var userTaskResult = new GetSoltaRoWhoAmITaskResult(_logger, userTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            if (userTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
            {
                var userName = userTaskResult.ResponseParser.ParseResponse(userTaskResult).ConfigureAwait(false).GetAwaiter().GetResult(); 
                // The server returns only a user name, so every name field is filled with that
                // same value. The flags are fixed locally and the roles list is empty; none of
                // these reflect the server's stored user.
                return new SoltaRoUserDto
                {
                    SoltaRoUserName = userName,
                    DisplayName = userName,
                    EmailAddress = userName,
                    IsActive = true,
                    IsSoltaRoAdministrator = false,
                    IsOLAPAdministrator = false,
                    OLAPAccountExists = true,
                    OLAPUserName = userName,
                    RelationalUserName = userName,
                    Roles = new List<SoltaRoCubeRoleDto>()
                };
            }
            
            // Null means the result failed validation.
            return null;
        }

        /// <summary>
        /// This method gets all SoltaRo users.
        /// </summary>
        /// <returns>List of SoltaRoUserDto objects.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<SoltaRoUserDto> GetAllSoltaRoUsers()
        {
            var soltaRoUsersTask = new GetAllSoltaRoUsersTask(_logger, _connection, "AllSoltaRoUsers");
            var soltaRoUsersTaskResult = new GetAllSoltaRoUsersTaskResult(_logger, soltaRoUsersTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // Null indicates a failed result validation, not an empty user list.
            return soltaRoUsersTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? soltaRoUsersTaskResult.ResponseParser.ParseResponse(soltaRoUsersTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method gets all OLAP server users.
        /// </summary>
        /// <returns>List of OLAPUserDto objects.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<OLAPUserDto> GetAllOLAPServerUsers()
        {
            var olapUsersTask = new GetAllSoltaRoOLAPUsersTask(_logger, _connection, "AllOLAPServerUsers");
            var olapUsersTaskResult = new GetAllSoltaRoOLAPUsersTaskResult(_logger, olapUsersTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            return olapUsersTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult() ? olapUsersTaskResult.ResponseParser.ParseResponse(olapUsersTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : null;
        }

        /// <summary>
        /// This method creates a new SoltaRo user if it doesn't exist and updates an existing
        /// SoltaRo user if it does exist.
        /// </summary>
        /// <param name="user">SoltaRoUserDto object to save.</param>
        /// <returns>SoltaRoUserDto object.</returns>
        /// <exception cref="ArgumentException">Exception detailing the failure.</exception>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public SoltaRoUserDto PutSoltaRoUser(SoltaRoUserDto user)
        {      
            var request = new PostSoltaRoUserTaskRequest(_logger);
            request.CreateRequestBody(user);

            if (request.ValidateRequest())
            {
                var userTask = new PostSoltaRoUserTask(_logger, _connection, "AddOrUpdateUser",  request.RequestBody);
                var userTaskResult = new GetSoltaRoUserTaskResult(_logger, userTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (userTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Created returns the server's parsed user. Other validated statuses return
                    // the same user instance that was passed in.
                    return userTaskResult.ResponseMessage.StatusCode == HttpStatusCode.Created ? userTaskResult.ResponseParser.ParseResponse(userTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : user;
                }
            }
            else
            {
                // An invalid request throws here, while a failed server result falls through to
                // the null return below.
                throw new ArgumentException("Failed to save.");
            }

            return null;
        }

        /// <summary>
        /// This method gets the journal entry descriptors based on the specified entry filters.
        /// </summary>
        /// <param name="cubeName">Name of the cube that entries are loaded in.</param>
        /// <param name="entryFilters">The entry filters to apply to the query.</param>
        /// <param name="sortOption">The sorting option to use in the query.</param>
        /// <returns>List of JournalEntryDescriptorDto objects matching the passed in query description.</returns>
        public List<JournalEntryDescriptorDto> GetEntryDescriptors(string cubeName, List<JournalEntryFilterDto> entryFilters, JournalEntrySortOption sortOption)
        {
            var queryRequestTask = new PostJournalEntryQueryTaskRequest(_logger);
            // The filters and the sort option travel together in a single query body.
            queryRequestTask.CreateRequestBody(new JournalEntryQueryDto{ Filters = entryFilters, SortOption = sortOption});

            if (queryRequestTask.ValidateRequest())
            {
                var entryDescriptorsQueryTask = new PostJournalEntryDescriptorsQueryTask(_logger, _connection, "GetEntryDescriptors", cubeName, queryRequestTask.RequestBody);

                var entryDescriptorsTaskResult =
                    new GetJournalDescriptorsResponseTaskResult(_logger,
                        entryDescriptorsQueryTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (entryDescriptorsTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // The throw expression inside the conditional means a validated response with
                    // any status other than 200 throws instead of returning null.
                    return entryDescriptorsTaskResult.ResponseMessage.StatusCode == HttpStatusCode.OK ? entryDescriptorsTaskResult.ResponseParser.ParseResponse(entryDescriptorsTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : throw new ArgumentException("Failed to get journal entry descriptors.");
                }
            }
            else
            {
                // Failure to build the query body throws, while a failed result validation returns
                // null below.
                throw new ArgumentException("Failed to generate journal entry descriptors query request.");
            }

            return null;
        }

        /// <summary>
        /// This method gets journal entries for the specified cube and entry filters.
        /// </summary>
        /// <param name="cubeName">Name of the cube that entries are loaded in.</param>
        /// <param name="entryFilters">The entry filters to apply to the query.</param>
        /// <param name="sortOption">The sorting option to use in the query.</param>
        /// <returns>List of JournalEntryDto objects matching the passed in query description.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<JournalEntryDto> GetEntries(string cubeName, List<JournalEntryFilterDto> entryFilters, JournalEntrySortOption sortOption)
        {
            var queryRequestTask = new PostJournalEntryQueryTaskRequest(_logger);
            // The same query DTO shape is used for descriptors and for full entries. Only the task
            // and endpoint differ.
            queryRequestTask.CreateRequestBody(new JournalEntryQueryDto{ Filters = entryFilters, SortOption = sortOption });

            if (queryRequestTask.ValidateRequest())
            {
                var entriesQueryTask = new PostJournalEntriesQueryTask(_logger, _connection, "GetEntries", cubeName, queryRequestTask.RequestBody);

                var entriesTaskResult = new GetJournalEntriesResponseTaskResult(_logger, entriesQueryTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (entriesTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Only 200 OK returns parsed entries. Any other validated status throws.
                    return entriesTaskResult.ResponseMessage.StatusCode == HttpStatusCode.OK ? entriesTaskResult.ResponseParser.ParseResponse(entriesTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : throw new ArgumentException("Failed to get journal entries.");
                }
            }
            else
            {
                // An invalid query body throws, whereas a result that fails validation falls
                // through to null.
                throw new ArgumentException("Failed to generate journal entry query request.");
            }

            return null;
        }
        
        /// <summary>
        /// This method writes a journal entry to the SoltaRo Cube entry (.blt) file.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube the journal entry is to posted into.</param>
        /// <param name="entryToSave">Journal entry to save/write.</param>
        /// <returns>Journal entry written/saved to the Cube entry file.</returns>
        /// <exception cref="ArgumentException">Exception detailing the failure if unable to save the entry.</exception>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public JournalEntryDto PutEntry(string cubeName, JournalEntryDto entryToSave)
        {
            var queryRequestTask = new PostJournalEntrySaveTaskRequest(_logger);
            // The DTO is serialized into RequestBody here, so ValidateRequest and the task both
            // work from that serialized form rather than from entryToSave directly.
            queryRequestTask.CreateRequestBody(entryToSave);

            if (queryRequestTask.ValidateRequest())
            {
                var entriesSaveTask = new PostJournalEntrySaveTask(_logger, _connection, "PutEntry", cubeName, queryRequestTask.RequestBody);

                var entrySaveTaskResult = new GetJournalEntryResponseTaskResult(_logger, entriesSaveTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                // Saving expects 200 OK, unlike the configuration saves, which treat Created
                // specially. Any other status throws, a save the server refuses (4xx, 5xx) included.
                return entrySaveTaskResult.ResponseMessage.StatusCode == HttpStatusCode.OK ? entrySaveTaskResult.ResponseParser.ParseResponse(entrySaveTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : throw new ArgumentException("Failed to save journal entry.");
            }
            else
            {
                // A request body that fails validation throws.
                throw new ArgumentException("Failed to save journal entry request.");
            }

            return null;
        }

        /// <summary>
        /// This method updates the journal entries in the specified cube that match the specified filters.
        /// </summary>
        /// <param name="cubeName">Name of the cube that entries are loaded in.</param>
        /// <param name="updateRequest">Description of the update to perform, the filters, elements to attach to the update...</param>
        /// <returns>Journal entry update result for a given journal entry.</returns>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public List<JournalEntryUpdateResultDto> UpdateEntries(string cubeName, JournalEntriesUpdateRequestDto updateRequest)
        {
            var queryRequestTask = new PostJournalEntriesUpdateTaskRequest(_logger);
            queryRequestTask.CreateRequestBody(updateRequest);

            if (queryRequestTask.ValidateRequest())
            {
                var entriesUpdateTask = new PostJournalEntriesUpdateTask(_logger, _connection, "UpdateEntries", cubeName, queryRequestTask.RequestBody);

                var entriesUpdateTaskResult = new GetJournalEntriesUpdateResponseTaskResult(_logger, entriesUpdateTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());
                if (entriesUpdateTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Only 200 OK returns the per-entry update results. Any other validated status
                    // throws.
                    return entriesUpdateTaskResult.ResponseMessage.StatusCode == HttpStatusCode.OK ? entriesUpdateTaskResult.ResponseParser.ParseResponse(entriesUpdateTaskResult).ConfigureAwait(false).GetAwaiter().GetResult() : throw new ArgumentException("Failed to update journal entries.");
                }
            }
            else
            {
                // Failure to build the update body throws, while a failed result validation
                // returns null.
                throw new ArgumentException("Failed to generate journal entries update request.");
            }

            return null;
        }

        /// <summary>
        /// This method deletes a journal entry from the SoltaRo Cube entry file.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="entryNumber">The entry number of the journal entry to delete.</param>
        /// <exception cref="ArgumentException">Exception detailing the failure if unable to delete the entry.</exception>
        /// <exception cref="ArgumentNullException">Exception detailing the failure.</exception>
        public void DeleteEntry(string cubeName, string entryNumber)
        {
            var entryDeleteTask = new DeleteJournalEntryTask(_logger, _connection, "DeleteEntry", cubeName, entryNumber);
            var entryDeleteTaskResult = new DeleteTaskResult(_logger, entryDeleteTask.Execute().ConfigureAwait(false).GetAwaiter().GetResult());

            // Any response but 204 No Content throws, a refused delete (400) included.
            if (!entryDeleteTaskResult.ValidateResult().ConfigureAwait(false).GetAwaiter().GetResult()
                || entryDeleteTaskResult.ResponseMessage.StatusCode != HttpStatusCode.NoContent)
            {
                    // The entry number is included in the message so the failing entry can be
                    // identified from the exception alone.
                    throw new ArgumentException($"Failed to delete the specified entry: {entryNumber}");                    
            }
        }

        /// <summary>
        /// This method gets the intercompany consolidation nodes configured for the specified cube.
        /// </summary>
        /// <param name="cubeName">Name of the cube whose consolidation nodes are read.</param>
        /// <returns>List of IntercoConsolidationNodeDto objects, or null if the request failed.</returns>
        public List<IntercoConsolidationNodeDto> GetIntercoNodes(string cubeName)
        {
            return GetIntercoResult<List<IntercoConsolidationNodeDto>>($"interco/cubes/{cubeName.EncodeForUrlString()}/nodes");
        }

        /// <summary>
        /// This method gets the names of the members of the specified dimension that can become consolidation nodes.
        /// </summary>
        /// <param name="dimensionName">Name of the dimension.</param>
        /// <returns>List of member names, or null if the request failed.</returns>
        public List<string> GetIntercoNodeCandidates(string dimensionName)
        {
            return GetIntercoResult<List<string>>($"interco/dimensions/{dimensionName.EncodeForUrlString()}/candidates");
        }

        /// <summary>
        /// This method deletes an intercompany consolidation node from the cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="hierarchyToDelete">Member name of the node to delete.</param>
        /// <returns>True if the server removed the node.</returns>
        public bool DeleteIntercoNode(string cubeName, string hierarchyToDelete)
        {
            using (var response = _connection.ExecuteDeleteCommandAsync($"interco/cubes/{cubeName.EncodeForUrlString()}/nodes/{hierarchyToDelete.EncodeForUrlString()}").ConfigureAwait(false).GetAwaiter().GetResult())
            {
                return response.StatusCode == HttpStatusCode.NoContent;
            }
        }

        /// <summary>
        /// This method adds or updates an intercompany consolidation node in the cube configuration.
        /// </summary>
        /// <param name="cubeName">Name of the SoltaRo Cube.</param>
        /// <param name="newConsolidationNode">The node to save.</param>
        /// <exception cref="ArgumentException">Exception detailing the failure if unable to save the node.</exception>
        public void PutIntercoNode(string cubeName, IntercoConsolidationNodeDto newConsolidationNode)
        {
            var requestBody = new StringContent(JsonConvert.SerializeObject(newConsolidationNode));
            RESTUtils.AddApplicationJsonContentTypeToRequest(requestBody);
            using (var response = _connection.ExecutePostCommandAsync($"interco/cubes/{cubeName.EncodeForUrlString()}/nodes", requestBody).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new ArgumentException($"Failed to save the consolidation node: {newConsolidationNode?.MemberName}");
                }
            }
        }

        private T GetIntercoResult<T>(string restCommand) where T : class
        {
            using (var response = _connection.ExecuteGetCommandAsync(restCommand).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Request '{restCommand}' failed with status code {response.StatusCode}.");
                    return null;
                }
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult());
            }
        }
    }
}
