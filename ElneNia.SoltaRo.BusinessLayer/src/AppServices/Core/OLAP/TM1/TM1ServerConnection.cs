using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;
using ElneNia.Toolkit.Utils;
using System.Linq;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP.TM1
{
    public class TM1ServerConnection : IOLAPServerConnection
    {
        private readonly CaseAndSpaceInsensitiveComparer _tm1Comparer;

        private readonly OLAPMetadataCache _cache;
        private readonly ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase.ICWHarLoggingFactory _harLoggingFactory;
        private readonly string _impersonateAsUser;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IDatasourceConnection _sourceConnection;
        private IServer _server;

        /// <summary>
        /// The time this connection was last used.
        /// </summary>
        public DateTime LastUsed { get; private set; } = DateTime.Now;

        /// <summary>
        /// Constructor for TM1 olap server connection.
        /// </summary>
        /// <param name="connection">Represents the iniital TM1 datasource connection settings used to instantiate the server connection.</param>
        /// <param name="cache">An olap metadata cache instance for this server connection.</param>
        /// <param name="harLoggingFactory">An HTTP traffic logger used for debugging purposes.</param>
        /// <param name="logger">A logger instance for this server connection.</param>
        /// <param name="impersonateAsUser">The impersonated user name for the TM1 server connection.</param>
        internal TM1ServerConnection(IDatasourceConnection connection, OLAPMetadataCache cache, ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase.ICWHarLoggingFactory harLoggingFactory, Microsoft.Extensions.Logging.ILogger logger, string impersonateAsUser = null)
        {
            _sourceConnection = connection;
            _harLoggingFactory = harLoggingFactory;
            _logger = logger;
            _cache = cache;
            _impersonateAsUser = impersonateAsUser;
            _tm1Comparer = new CaseAndSpaceInsensitiveComparer();
        }

        /// <summary>
        /// Returns a connection to the OLAP server.
        /// </summary>
        /// <returns>A connection to the OLAP server.</returns>
        public IServer GetServer()
        {
            // Only a stored impersonating datasource can connect. Any other connection type fails
            // here, before the cached server is touched.
            if (_sourceConnection is not TM1StoredImpersonatingConnection tm1Datasource)
            {
                throw new TM1ImpersonationNotSupported();
            }

            if (_server == null)
            {
                _server = RecreateServerConnection(tm1Datasource);
            }
            else
            {
                // Refresh runs before Available and Connected are read, so both reflect the
                // current server state rather than the state when the server was cached.
                _server.Refresh();

                if (!_server.Available)
                {
                    // An unavailable server throws without reconnecting. A server that is
                    // available but disconnected is reconnected below.
                    throw new TM1NotAvailableException();
                }

                if (_server.Connected == false)
                {
                    _server = RecreateServerConnection(tm1Datasource);
                }
            }

            // Every successful GetServer call pushes out the 15-minute expiry in Expired.
            UpdateLastUsed();
            return _server;
        }

        /// <summary>
        /// Recreates a TM1 server connection.
        /// </summary>
        /// <param name="connection">The TM1 datasource connection used to create the server connection.</param>
        /// <returns>A <see cref="IServer" /> instance.</returns>
        private IServer RecreateServerConnection(TM1StoredImpersonatingConnection connection)
        {
            return connection.Connect(ConnectionTypeEnum.REST, _logger, _harLoggingFactory, _impersonateAsUser);
        }

        /// <summary>
        /// Clears the cache and disconnects from the TM1 server.
        /// </summary>
        public void DisconnectAndClearCache()
        {
            try
            {
                // _server may still be null if nothing ever connected. The null-conditional calls
                // make disconnecting idempotent.
                _logger.LogInformation("Disconnecting from TM1 server '" + _server?.Name + "'.");
                _server?.Disconnect();
                ClearCache();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disconnecting from TM1 server '" + _server?.Name + "'.");
            }
            finally
            {
                // This runs even if Disconnect throws, so the next GetServer always builds a fresh
                // connection.
                _server = null;
            }
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ClearCache()
        {
            _cache.ClearCache();
        }

        /// <summary>
        /// Updates the time this connection was last used.
        /// </summary>
        public void UpdateLastUsed()
        {
            LastUsed = DateTime.Now;
        }

        /// <summary>
        /// Evaluates if this connection instance has expired due to inactivity.
        /// </summary>
        /// <returns>True, if the connection has expired.</returns>
        public bool Expired()
        {
            // Idle for more than 15 minutes since LastUsed. For example, a connection last used at
            // 10:00 has expired at 10:15:01.
            return (DateTime.Now - LastUsed).TotalMinutes > 15.0;
        }

        /// <summary>
        /// Returns the stored connection id that is the base datasource.
        /// </summary>
        /// <returns>The stored connection id.</returns>
        public string StoredConnectionId => _sourceConnection.Id;

        /// <summary>
        /// Returns the currently impersonated user name for this olap server connection.
        /// </summary>
        /// <returns>The impersonated user name for this olap server connection.</returns>
        public string ImpersonatingAsUser => _impersonateAsUser;

        /// <summary>
        /// Returns the connected user details.
        /// </summary>
        /// <returns>The user details.</returns>
        public OLAPUserDto ConnectedUser => GetConnectedUser();

        /// <summary>
        /// Returns the connected user details from the established OLAP server connection.
        /// </summary>
        /// <returns>The currently connected user details.</returns>
        private OLAPUserDto GetConnectedUser()
        {
            var user = GetServer().ActiveSession.User;
            return new OLAPUserDto
            {
                UserName = user.Name,
                DisplayName = user.DisplayName,
                IsFullAdministrator = user.Type == UserTypes.Admin,
                IsDataAdministrator = user.Type == UserTypes.Admin || user.Type == UserTypes.DataAdmin,
                IsSecurityAdministrator = user.Type == UserTypes.Admin || user.Type == UserTypes.SecurityAdmin
            };
        }

        /// <summary>
        /// Returns the connected user name.
        /// </summary>
        /// <returns>The user name.</returns>
        public string GetConnectedUserName()
        {
            return GetServer().ActiveSession.User.DisplayName;
        }

        /// <summary>
        /// Gets the cache if it is valid or sets it up again when expired.
        /// </summary>
        /// <returns>Thet cache instance.</returns>
        private OLAPMetadataCache GetCache()
        {
            // An invalid cache is wiped completely. Every lazy loader below then sees an empty
            // list and reloads from the server.
            if (!_cache.CacheIsValid)
            {
                try
                {
                    ClearCache();
                    _cache.CurrentUserName = GetConnectedUserName();
                    _cache.CacheIsValid = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error retrieving user information for cache.", ex);
                    // If the user lookup fails, the cache stays invalid, so the next call wipes it
                    // and tries again.
                    _cache.CacheIsValid = false;
                }
            }
            UpdateLastUsed();
            return _cache;
        }

        /// <summary>
        /// Escapes a name for use inside square brackets in an MDX expression.
        /// </summary>
        /// <param name="name">The name to escape.</param>
        /// <returns>The escaped name.</returns>
        private static string EscapeMdxName(string name)
        {
            // In MDX a closing bracket inside [ ] is written as "]]". For example, a]b becomes
            // [a]]b].
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Escapes a value for use inside a double quoted MDX string literal.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeMdxString(string value)
        {
            // In MDX a double quote inside a string literal is written as two quotes. For example,
            // a"b becomes "a""b".
            return value?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns a CacheAttributeType value for the specified SoltaRo MemberAttributeType.
        /// </summary>
        /// <param name="attrType">SoltaRo MemberAttributeType</param>
        /// <returns>The corresponding cache attribute type.</returns>
        private CacheAttributeType GetAttrTypeFromCwAttrType(MemberAttributeType attrType)
        {
            return attrType switch
            {
                MemberAttributeType.Alias => CacheAttributeType.MemberAttributeTypeAlias,
                MemberAttributeType.Numeric => CacheAttributeType.MemberAttributeTypeNumeric,
                MemberAttributeType.String => CacheAttributeType.MemberAttributeTypeString,
                _ => CacheAttributeType.MemberAttributeTypeUnknown
            };
        }

        /// <summary>
        /// Returns a CacheAttributeType value for the specified TM1 AttributeType.
        /// </summary>
        /// <param name="attrType">TM1 AttributeType</param>
        /// <returns>The corresponding cache attribute type.</returns>
        private CacheAttributeType GetAttrTypeFromTm1AttrType(AttributeType attrType)
        {
            return attrType switch
            {
                AttributeType.Alias => CacheAttributeType.MemberAttributeTypeAlias,
                AttributeType.Numeric => CacheAttributeType.MemberAttributeTypeNumeric,
                AttributeType.String => CacheAttributeType.MemberAttributeTypeString,
                _ => CacheAttributeType.MemberAttributeTypeUnknown
            };
        }

        /// <summary>
        /// Returns a MemberAttributeType value from the specified CacheAttributeType value.
        /// </summary>
        /// <param name="attrType">Cache attribute type</param>
        /// <returns>The corresponding member attribute type.</returns>
        private MemberAttributeType GetAttrTypeFromCacheAttrType(CacheAttributeType attrType)
        {
            return attrType switch
            {
                CacheAttributeType.MemberAttributeTypeAlias => MemberAttributeType.Alias,
                CacheAttributeType.MemberAttributeTypeNumeric => MemberAttributeType.Numeric,
                CacheAttributeType.MemberAttributeTypeString => MemberAttributeType.String,
                _ => MemberAttributeType.String
            };
        }

        /// <summary>
        /// Returns a CacheMemberType value for the specified TM1 ElementType.
        /// </summary>
        /// <param name="attrType">TM1 ElementType</param>
        /// <returns>The corresponding cache member type.</returns>
        private CacheMemberType GetMemberTypeFromTm1MemberType(ElementType attrType)
        {
            return attrType switch
            {
                ElementType.Numeric => CacheMemberType.MemberTypeNumeric,
                ElementType.Consolidated => CacheMemberType.MemberTypeConsolidated,
                ElementType.String => CacheMemberType.MemberTypeString,
                _ => CacheMemberType.MemberTypeString
            };
        }

        /// <summary>
        /// Checks to see if the specified OLAP user exists.
        /// </summary>
        /// <param name="olapUserName">The OLAP user name.</param>
        /// <returns>True, if the user exists.</returns>
        public bool CheckOLAPServerUserExists(string olapUserName)
        {
            // Check to see if the user exists, if not add display name to the cache 
            // and return false.  If user does exist get the data from the OLAP server
            // and store it in the cache and refresh the result.
            var result = GetOLAPServerUser(olapUserName);
            // A missing user is also cached, with only a display name and ExistsInOLAPServer left
            // at its default. Such entries are left out of the user list, so they never count as existing.
            if (result == null)
            {
                var cache = GetCache();
                var server = GetServer();

                // If the name is not in the cache, it is looked up directly in the }Clients
                // dimension. This covers clients added after the user list was cached.
                if (server.Dimensions.MemberExists("}Clients", "}Clients", olapUserName))
                {
                    // Get client element from server
                    var clientElement = server.GetSubsetElementByElementName("}Clients", "All", olapUserName, true, true);

                    // Setup default cache item
                    var cachedUser = cache.GetNewUserTemplate(olapUserName);
                    // The default display value attribute is preferred. If it is absent, the
                    // element name is used.
                    cachedUser.DisplayName = clientElement.AttributeValues.TryGetValue("}TM1_DefaultDisplayValue", out var dispName)
                                                ? dispName.ToString() : clientElement.Name;
                    cachedUser.ExistsInOLAPServer = true;
                    cachedUser.CanRead = true;
                    cachedUser.CanWrite = true;

                    // Add user to cache.
                    cache.AddOrUpdateUser(cachedUser);

                    return true;
                }
                else
                {
                    // Setup default cache item
                    var cachedUser = cache.GetNewUserTemplate(olapUserName);
                    cachedUser.DisplayName = olapUserName;
                    cache.AddOrUpdateUser(cachedUser);
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the OLAP server user if it exists.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <returns>The OLAPUser instance or NULL, if it doesn't exist.</returns>
        public OLAPUserDto GetOLAPServerUser(string userName)
        {
            // Get all users to ensure items are populated or null result.
            var allUsers = GetAllOLAPServerUsers();

            if (allUsers == null)
            {
                return null;
            }

            // Exact name match?
            if (allUsers.TryGetValue(userName, out var exactMatch))
            {
                return exactMatch;
            }

            // If not, it must be a display name then so find by display name
            return allUsers.Values
                .FirstOrDefault(user => user.DisplayName.Equals(userName));
        }

        /// <summary>
        /// Gets if the olap server user has admin privledges if it exists.
        /// </summary>
        /// <returns>True, if the current OLAP server user is an admin.</returns>
        public bool IsOlapServerUserAdmin()
        {
            var server = GetServer();
            var user = server.ActiveSession.User;
            return user.Type == UserTypes.Admin;
        }

        /// <summary>
        /// Gets all the OLAP server users.
        /// </summary>
        /// <returns>A dictionary of users.</returns>
        public Dictionary<string, OLAPUserDto> GetAllOLAPServerUsers()
        {
            _logger.LogDebug("Begin retrieving all users.");
            var cache = GetCache();
            var cachedUsers = cache.GetUsers();

            // An empty user list triggers a full load. A server with no clients therefore calls
            // the server every time.
            if (cachedUsers.Count == 0)
            {
                var server = GetServer();
                _logger.LogDebug("Retrieving TM1 client elements and display alias information.");
                var clients = server
                                .GetSubsetElements("}Clients", "}Clients", "TM1SORT( TM1SUBSETALL( [}Clients] ), ASC)", false);
                _logger.LogDebug("Retrieving TM1 client group membership.");

                foreach (var user in server.GetAllUsers())
                {
                    // Client elements are matched to users ignoring case. A user with no client
                    // element keeps the server display name.
                    var client = clients.FirstOrDefault(client => client.Name
                                .Equals(user.Name, StringComparison.InvariantCultureIgnoreCase));
                    var displayName = user.DisplayName;

                    if (client != null && client.AttributeValues.ContainsKey("}TM1_DefaultDisplayValue"))
                    {
                        // A blank default display value also falls back to the server display
                        // name.
                        displayName = string.IsNullOrWhiteSpace(client.AttributeValues["}TM1_DefaultDisplayValue"].ToString())
                            ? user.DisplayName : client.AttributeValues["}TM1_DefaultDisplayValue"].ToString();
                    }

                    var cachedItem = cache.GetNewUserTemplate(user.Name);
                    cachedItem.DisplayName = displayName;
                    cachedItem.ExistsInOLAPServer = true;
                    cachedItem.IsOLAPAdmin = user.Type == UserTypes.Admin;
                    cachedItem.IsOLAPDataAdmin = user.Type == UserTypes.DataAdmin || user.Type == UserTypes.Admin;
                    cachedItem.IsOLAPSecurityAdmin = user.Type == UserTypes.SecurityAdmin || user.Type == UserTypes.Admin;
                    cachedItem.CanWrite = true;
                    cachedItem.CanRead = true;
                    cache.AddOrUpdateUser(cachedItem);
                }

                cachedUsers = cache.GetUsers();
            }
            _logger.LogDebug("Successfully retrieved all users.");
            // The keys use _tm1Comparer so that GetOLAPServerUser can look names up with the same
            // rules.
            return cachedUsers.Where(user => user.ExistsInOLAPServer).ToDictionary(user => user.Name, user => new OLAPUserDto
            {
                UserName = user.Name,
                DisplayName = user.DisplayName,
                IsFullAdministrator = user.IsOLAPAdmin,
                IsDataAdministrator = user.IsOLAPDataAdmin,
                IsSecurityAdministrator = user.IsOLAPSecurityAdmin
            }, _tm1Comparer);
        }

        /// <summary>
        /// Gets a list of all the OLAP server cube names.
        /// </summary>
        /// <param name="includeControlObjects">If true, control objects will be included in the resulting list.</param>
        /// <returns>The list of OLAP cube names.</returns>
        public List<string> GetAllOLAPServerCubeNames(bool includeControlObjects = false)
        {
            _logger.LogDebug("Begin GetAllOLAPServerCubeNames.");
            try
            {
                var cache = GetCache();
                var cachedCubes = cache.GetCubes();
                if (cachedCubes.Count == 0)
                {
                    _logger.LogInformation("Begin populating cubes in cache.");
                    var server = GetServer();
                    var allCubeNames = server.GetCubeList(true, null);
                    allCubeNames.Sort();
                    foreach (var cube in allCubeNames)
                    {
                        _logger.LogInformation("Adding cube to cache: " + cube + ".");
                        var cachedItem = cache.GetNewCubeTemplate(cube);
                        cachedItem.ExistsInOLAPServer = true;

                        _logger.LogInformation("Getting cube dimensions for cache: " + cube + ".");
                        var cubeDims = server.GetCubeDimensionList(cube);

                        // Sandboxes is removed only when it is the first dimension.
                        // HasSandboxDimension records that it must be added back at the front of
                        // any cellset tuple.
                        if (cubeDims.Count > 0 && cubeDims[0] == "Sandboxes")
                        {
                            // TM1 fix - Sandbox dimension has to be the first dimension in the cellset
                            // or ALL the returned values in the cellset are not correct.
                            cubeDims.RemoveAt(0);
                            cachedItem.HasSandboxDimension = true;
                        }
                        _logger.LogInformation($"Finished retrieving cube dimensions for cube cache, found {cubeDims.Count} dimensions, removed Sandboxes dimension: {cachedItem.HasSandboxDimension}.");

                        cachedItem.CubeDimensionNames = cubeDims;
                        cachedItem.CanWrite = true;
                        cachedItem.CanRead = true;
                        cache.AddOrUpdateCube(cachedItem);
                        _logger.LogInformation("Added cube to cache: " + cube + ".");
                    }
                    _logger.LogInformation($"Successfully populated {allCubeNames.Count} cube names in cache.");
                }

                List<string> result;

                if (!includeControlObjects)
                {
                    // Names starting with "}" are TM1 control objects and are hidden unless
                    // requested.
                    result = cache.GetCubeNames().Where(cube => !cube.StartsWith("}")).ToList();
                }
                else
                {
                    result = cache.GetCubeNames();
                }

                result.Sort();

                _logger.LogDebug("Finished GetAllOLAPServerCubeNames.");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("Encountered an error retrieving cube names from cache: " + ex.Message + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets a list of all the OLAP server dimension names.
        /// </summary>
        /// <param name="includeControlObjects">If true, control objects will be included in the resulting list.</param>
        /// <returns>The list of OLAP dimension names.</returns>
        public List<string> GetAllOLAPServerDimensionNames(bool includeControlObjects = false)
        {
            var cache = GetCache();
            var cachedDimensions = cache.GetDimensions();
            if (cachedDimensions.Count == 0)
            {
                _logger.LogDebug("Begin populating dimensions & hierarchies in cache.");
                var server = GetServer();
                var allDimensionNames = server.GetDimensionList(true, null);
                allDimensionNames.Sort();
                foreach (var dimension in allDimensionNames)
                {
                    var cachedItem = cache.GetNewDimensionTemplate(dimension);
                    cachedItem.ExistsInOLAPServer = true;
                    cachedItem.CanRead = true;
                    cachedItem.CanWrite = true;

                    // Only the hierarchy with the same name as the dimension is cached. Every
                    // lookup in this class uses dimensionName as the hierarchy name.
                    var cachedHierarchy = cachedItem.GetNewHierarchyTemplate(dimension);
                    cachedHierarchy.ExistsInOLAPServer = true;
                    cachedHierarchy.CanRead = true;
                    cachedHierarchy.CanWrite = true;

                    cachedItem.AddOrUpdateHierarchy(cachedHierarchy);
                    cache.AddOrUpdateDimension(cachedItem);
                }
                _logger.LogDebug("Finished populating dimensions & hierarchies in cache.");
            }

            List<string> result;
            if (!includeControlObjects)
            {
                result = cache.GetDimensionNames().Where(cube => !cube.StartsWith("}")).ToList();
            }
            else
            {
                result = cache.GetDimensionNames();
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Returns the dimension names for the specified cube.
        /// </summary>
        /// <param name="cubeName">The name of the cube.</param>
        /// <returns>A list of cube dimension names.</returns>
        public List<string> GetOLAPCubeDimensionNames(string cubeName)
        {
            var allCubeNames = GetAllOLAPServerCubeNames();
            var results = new List<string>();

            // An unknown cube gives an empty list rather than an exception.
            if (!allCubeNames.Any(cube => _tm1Comparer.Equals(cube, cubeName)))
            {
                // Cube doesn't exist.
                return results;
            }

            // This is the cached list itself, not a copy. Callers that change it change the cache.
            results = GetCache().GetCube(cubeName).CubeDimensionNames;
            return results;
        }

        /// <summary>
        /// Checks to see if the cube in question has a sandbox dimension.
        /// </summary>
        /// <param name="cubeName">The cube name.</param>
        /// <returns>True, if the cube has a sandbox dimension.</returns>
        private bool GetOLAPCubeHasSandboxesDimension(string cubeName)
        {
            var allCubeNames = GetAllOLAPServerCubeNames();

            if (!allCubeNames.Any(cube => _tm1Comparer.Equals(cube, cubeName)))
            {
                // Cube doesn't exist.
                return false;
            }

            return GetCache().GetCube(cubeName).HasSandboxDimension;
        }

        /// <summary>
        /// Returns a list of soltaro subset dtos for the dimension (each a subset with overriden aliases) 
        /// that it contains where the dimension and subset both exist.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="sortAlpha">If true, results will be returned using an alphabetical sort, otherwise they will be returned in the same order as they are in the dimension.</param>
        /// <returns>A list of soltaro subset dtos.</returns>
        /// <exception cref="DimensionDoesNotExistException">The dimension requested does not exist in the OLAP server.</exception>
        public List<SoltaRoSubsetDto> GetOLAPDimensionSubsets(string dimensionName, bool sortAlpha)
        {
            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);
            var cachedSubset = hierarchy.GetSubsets();
            // Subsets are loaded once per hierarchy. A dimension with no subsets calls the server
            // every time.
            if (cachedSubset.Count == 0)
            {
                var server = GetServer();
                var publicSubsets = server.GetDimensionSubsetList(dimensionName, dimensionName, true);
                var privateSubsets = server.GetDimensionSubsetList(dimensionName, dimensionName, false); // private subsets
                foreach (var subset in publicSubsets)
                {
                    // The second argument is the private flag: false for the public list, true for
                    // the private list. A public and a private subset with the same name are kept
                    // as separate entries.
                    var theSubset = hierarchy.GetNewSubsetTemplate(subset.Item1, false);
                    theSubset.SelectedAlias = subset.Item2;
                    theSubset.ExistsInOLAPServer = true;
                    theSubset.CanRead = true;
                    theSubset.CanWrite = true;
                    hierarchy.AddOrUpdateSubset(theSubset);
                }
                foreach (var subset in privateSubsets)
                {
                    var theSubset = hierarchy.GetNewSubsetTemplate(subset.Item1, true);
                    theSubset.SelectedAlias = subset.Item2;
                    theSubset.ExistsInOLAPServer = true;
                    theSubset.CanRead = true;
                    theSubset.CanWrite = true;
                    hierarchy.AddOrUpdateSubset(theSubset);
                }
                cachedSubset = hierarchy.GetSubsets();
            }

            if (sortAlpha)
            {
                // Sorting works on the list returned by GetSubsets. Ordinal comparison makes the
                // order case-sensitive, with uppercase before lowercase.
                cachedSubset.Sort((subset1, subset2) => string.Compare(subset1.Name, subset2.Name, System.StringComparison.Ordinal));
            }

            return cachedSubset.Select(subset => new SoltaRoSubsetDto
            {
                Name = subset.Name,
                Alias = subset.SelectedAlias,
                IsPrivate = subset.IsPrivate
            }).ToList();
        }

        /// <summary>
        /// Returns a list of soltaro member attribute definition dtos for the dimension (each a member attribute).
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="sortAlpha">If true, results will be returned using an alphabetical sort, otherwise they will be returned in the same order as they are in the dimension.</param>
        /// <returns>A list of soltaro member attribute dtos.</returns>
        /// <exception cref="DimensionDoesNotExistException">The dimension requested does not exist in the OLAP server.</exception>
        public List<SoltaRoMemberAttributeDto> GetOLAPMemberAttributeDefinitions(string dimensionName, bool sortAlpha)
        {
            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);
            var cachedMemberAttributes = hierarchy.GetMemberAttributes();
            if (cachedMemberAttributes.Count == 0)
            {
                var server = GetServer();
                var memberAttributeDefinitions = server.Dimensions.GetElementAttributeDefinitions(dimensionName, dimensionName);
                foreach (var attr in memberAttributeDefinitions)
                {
                    var cachedAttr = hierarchy.GetNewMemberAttributeTemplate(attr.Name);
                    cachedAttr.ExistsInOLAPServer = true;
                    cachedAttr.Type = GetAttrTypeFromTm1AttrType(attr.Type);
                    cachedAttr.CanRead = true;
                    cachedAttr.CanWrite = true;
                    hierarchy.AddOrUpdateMemberAttribute(cachedAttr);
                }
                cachedMemberAttributes = hierarchy.GetMemberAttributes();
            }

            var result = new List<SoltaRoMemberAttributeDto>(cachedMemberAttributes.Count);
            result.AddRange(cachedMemberAttributes.Select(attributeCacheItem => new SoltaRoMemberAttributeDto
            {
                Name = attributeCacheItem.Name,
                AttributeType = GetAttrTypeFromCacheAttrType(attributeCacheItem.Type)
            }));

            if (sortAlpha)
            {
                result.Sort((attr1, attr2) => string.Compare(attr1.Name, attr2.Name, System.StringComparison.Ordinal));
            }

            return result;
        }

        /// <summary>
        /// Gets the member details for the specified member.  Throws an ElementDoesNotExistException if the dimension member was not found.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="memberName">The name of the member.</param>
        /// <param name="includeAttributesInOutput">Whether to include member attributes in the output.</param>
        /// <returns>A SoltaRoMemberDto instance.</returns>
        /// <exception cref="DimensionDoesNotExistException">The dimension requested does not exist in the OLAP server.</exception>
        /// <exception cref="HierarchyDoesNotExistException">The dimension hierarchy requested does not exist in the OLAP server.</exception>
        /// <exception cref="ElementDoesNotExistException">The dimension element requested does not exist in the OLAP server.</exception>
        public SoltaRoMemberDto GetSingleOLAPDimensionMember(string dimensionName, string memberName, bool includeAttributesInOutput)
        {
            return GetSingleOLAPDimensionMember(dimensionName, memberName, includeAttributesInOutput, out _);
        }

        /// <summary>
        /// Gets the member details for the specified member.  Throws an ElementDoesNotExistException if the dimension member was not found.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="memberName">The name of the member.</param>
        /// <param name="includeAttributesInOutput">Whether to include member attributes in the output.</param>
        /// <param name="memberIsLeaf">Returns whether the member is a leaf member in the hierarchy.</param>
        /// <returns>A SoltaRoMemberDto instance.</returns>
        /// <exception cref="DimensionDoesNotExistException">The dimension requested does not exist in the OLAP server.</exception>
        /// <exception cref="HierarchyDoesNotExistException">The dimension hierarchy requested does not exist in the OLAP server.</exception>
        /// <exception cref="ElementDoesNotExistException">The dimension element requested does not exist in the OLAP server.</exception>
        public SoltaRoMemberDto GetSingleOLAPDimensionMember(string dimensionName, string memberName, bool includeAttributesInOutput, out bool memberIsLeaf)
        {
            var result = new SoltaRoMemberDto();

            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchyExists = CheckHierarchyExists(dimensionName, dimensionName);
            if (!hierarchyExists)
            {
                throw new HierarchyDoesNotExistException(dimensionName, dimensionName);
            }
            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);
            // This loads the full member list, so the IsMemberInCache check below covers every
            // member of the dimension.
            var cachedMembers = GetCachedMembersForDimension(dimensionName, dimensionName);
            if (hierarchy.IsMemberInCache(memberName))
            {
                var cachedMember = hierarchy.GetMember(memberName);
                if (!cachedMember.ExistsInOLAPServer)
                {
                    throw new ElementDoesNotExistException(dimensionName, memberName);
                }
                var foundResult = new SoltaRoMemberDto()
                {
                    Name = cachedMember.RawMemberName,
                    DisplayName = cachedMember.RawMemberName,
                    Level = cachedMember.Level
                };

                if (includeAttributesInOutput)
                {
                    foundResult.AttributeValues = cachedMember
                                .GetAttributeValues().ToDictionary(attr => attr.Key, attr => attr.Value.ToString());
                }

                // From the cache a leaf means a numeric member. From the server below, a leaf
                // means level 0.
                memberIsLeaf = cachedMember.Type == CacheMemberType.MemberTypeNumeric;

                return foundResult;
            }
            else
            {
                var server = GetServer();
                IElement element = null;
                ElementDoesNotExistException notFoundException = null;

                try
                {
                    element = server.GetSubsetElementByElementName(dimensionName, "All", memberName, includeAttributesInOutput, true);
                }
                catch (Exception ex)
                {
                    // Any server error is treated as "not found". The original exception is kept
                    // as the inner exception.
                    notFoundException = new ElementDoesNotExistException(ex, dimensionName, memberName);
                }

                if (element != null)
                {
                    result.Name = element.Name;
                    result.DisplayName = result.Name;
                    result.Level = element.Level;
                    if (includeAttributesInOutput)
                    {
                        result.AttributeValues = element.AttributeValues.ToDictionary(a => a.Key, a => a.Value.ToString());
                    }

                    var cachedMember = new MemberCacheItem
                    {
                        ExistsInOLAPServer = true,
                        Name = memberName,
                        RawMemberName = element.Name,
                        Type = GetMemberTypeFromTm1MemberType(element.Type),
                        Level = element.Level
                    };

                    // Read all attributes.  If later we need to read an attribute value that's
                    // not in the dictionary, we can fall back to reading that value explicitly.
                    cachedMember.AddOrUpdate(element.AttributeValues);
                    hierarchy.AddOrUpdateMember(cachedMember);

                    memberIsLeaf = element.Level == 0;

                    return result;
                }
                else
                {
                    // The missing member is cached as non-existent, so later lookups throw from
                    // the cache without calling the server.
                    var cachedMember = new MemberCacheItem
                    {
                        ExistsInOLAPServer = false,
                        Name = memberName,
                        RawMemberName = memberName,
                        Type = CacheMemberType.MemberTypeUnknown,
                        Level = 0
                    };

                    cachedMember.AddOrUpdate(new Dictionary<string, object>(0));
                    hierarchy.AddOrUpdateMember(cachedMember);

                    notFoundException ??= new ElementDoesNotExistException(dimensionName, memberName);
                    throw notFoundException;
                }
            }
        }

        /// <summary>
        /// Returns the effective subset for the specified subset name,
        /// or null, if the subset does not exist.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension where the subset resides.</param>
        /// <param name="hierarchyName">The name of the hierarchy where the subset resides.</param>
        /// <param name="subsetName">The subset name.</param>
        /// <returns>A SoltaRoSubsetDto instance.</returns>
        public SoltaRoSubsetDto GetSubsetForDimensionHierarchy(string dimensionName, string hierarchyName, string subsetName)
        {
            try
            {
                var effectiveCachedSubset = GetEffectiveCachedSubsetForDimension(dimensionName, hierarchyName, subsetName);
                if (effectiveCachedSubset == null)
                {
                    return null;
                }

                return new SoltaRoSubsetDto()
                {
                    Name = effectiveCachedSubset.Name,
                    Alias = effectiveCachedSubset.SelectedAlias,
                    IsPrivate = effectiveCachedSubset.IsPrivate
                };
            }
            catch (SubsetDoesNotExistException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a list of dimension member name items from the dimension (dimension being where the hierarchy name and dimension name are equal).
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="selectedAliasName">An optional name of a member attribute to extract as the member's display name.</param>
        /// <param name="memberFilterType">Whether to filter the resulting members by a specified TM1 subset name or a user-defined filter expression.</param>
        /// <param name="memberFilterValue">Either the name of the subset to filter the member list by or the expression to filter the member list by.</param>
        /// <param name="memberSortType">How to sort the resulting member list.</param>
        /// <param name="sortAscending">Whether to sort the member list ascending or descending.</param>
        /// <param name="includeAttributesInOutput">Whether to include member attributes in the output.</param>
        /// <returns>A list of SoltaRoMemberDto instances, representing each member.</returns>
        /// <exception cref="DimensionDoesNotExistException">The dimension requested does not exist in the OLAP server.</exception>
        /// <exception cref="SubsetDoesNotExistException">The dimension subset requested does not exist in the OLAP server.</exception>
        public List<SoltaRoMemberDto> GetOLAPDimensionMemberNames(string dimensionName, string selectedAliasName, MemberFilterType memberFilterType, string memberFilterValue, MemberSortType memberSortType, bool sortAscending, bool includeAttributesInOutput)
        {
            var result = new List<SoltaRoMemberDto>();

            // A subset filter must name a public or a private subset. "All" and a blank name count
            // as existing.
            if ((memberFilterType == MemberFilterType.Subset)
                && !(CheckSubsetExistsInDimension(dimensionName, memberFilterValue, false)
                || CheckSubsetExistsInDimension(dimensionName, memberFilterValue, true)))
            {
                throw new SubsetDoesNotExistException(dimensionName, memberFilterValue);
            }

            var cache = GetCache();
            if (cache.IsDimensionInCache(dimensionName))
            {
                var hierarchy = cache.GetDimension(dimensionName).GetHierarchy(dimensionName);
                // The cache can only give member order or alphabetical order. Expression filters,
                // hierarchical sorts and index sorts always go to the server.
                if ((memberFilterType == MemberFilterType.None || memberFilterType == MemberFilterType.Subset)
                    && memberSortType != MemberSortType.Hierarchical && memberSortType != MemberSortType.MemberIndex)
                {
                    List<MemberCacheItem> cachedMembers = null;
                    SubsetCacheItem cachedSubset = null;
                    if (memberFilterType == MemberFilterType.None)
                    {
                        cachedMembers = GetCachedMembersForDimension(dimensionName, dimensionName);
                    }
                    else if (memberFilterType == MemberFilterType.Subset)
                    {
                        cachedSubset = GetEffectiveCachedSubsetForDimension(dimensionName, dimensionName, memberFilterValue);
                        cachedMembers = _tm1Comparer.Equals("All", memberFilterValue) || string.IsNullOrWhiteSpace(memberFilterValue)
                            ? GetCachedMembersForDimension(dimensionName, dimensionName)
                            : GetEffectiveCachedSubsetMembersForDimension(dimensionName, dimensionName, memberFilterValue);
                    }

                    if (cachedMembers != null)
                    {
                        var attrDefSelectedAlias = hierarchy.GetMemberAttribute(selectedAliasName);
                        var attrDefSelectedAliasSubset = cachedSubset != null ? hierarchy.GetMemberAttribute(cachedSubset.SelectedAlias) : null;
                        // Alias choice: the caller's alias if it is an existing alias attribute,
                        // otherwise the subset's alias, otherwise the member name.
                        var attrDefAlias = attrDefSelectedAlias != null && attrDefSelectedAlias.ExistsInOLAPServer && attrDefSelectedAlias.Type == CacheAttributeType.MemberAttributeTypeAlias ? attrDefSelectedAlias :
                                           attrDefSelectedAliasSubset != null && attrDefSelectedAliasSubset.ExistsInOLAPServer && attrDefSelectedAliasSubset.Type == CacheAttributeType.MemberAttributeTypeAlias ? attrDefSelectedAliasSubset :
                                           null;
                        foreach (var member in cachedMembers)
                        {
                            var item = new SoltaRoMemberDto()
                            {
                                Name = member.Name,
                                Level = member.Level
                            };

                            var attrs = member.GetAttributeValues();
                            if (attrDefAlias != null && attrs.TryGetValue(attrDefAlias.Name, out var dispName))
                            {
                                item.DisplayName = (string)dispName;
                            }
                            else
                            {
                                // Fallback when no alias attribute exists, use member's name value.
                                item.DisplayName = item.Name;
                            }

                            item.AttributeValues = includeAttributesInOutput
                                ? attrs.ToDictionary(a => a.Key, a => a.Value.ToString())
                                : new Dictionary<string, string>(0);

                            result.Add(item);
                        }
                        if (memberSortType == MemberSortType.Alphabetical)
                        {
                            if (!sortAscending)
                            {
                                // The cache path sorts by display name with the default string
                                // comparer, which can order items differently from TM1SORT on the
                                // server path.
                                return result.OrderByDescending(m => m.DisplayName).ToList();
                            }

                            return result.OrderBy(m => m.DisplayName).ToList();
                        }

                        return result;
                    }
                }
            }

            var server = GetServer();
            // Handle rest by getting elements from the server, must use default alias where sent onwards.
            string mdx;
            string selectedAlias;
            if (memberFilterType == MemberFilterType.Subset)
            {
                mdx = $"TM1SUBSETTOSET([{EscapeMdxName(dimensionName)}].[{EscapeMdxName(dimensionName)}], \"{EscapeMdxString(memberFilterValue)}\")";
                var privateSubset = server.Dimensions.GetSubsetInfo(dimensionName, dimensionName, memberFilterValue, true);
                var publicSubset = server.Dimensions.GetSubsetInfo(dimensionName, dimensionName, memberFilterValue, true);
                var subset = publicSubset ?? privateSubset;
                selectedAlias = selectedAliasName ?? subset.SelectedAlias;
            }
            else if (memberFilterType == MemberFilterType.Expression)
            {
                // An expression filter is sent as raw MDX without escaping, so callers must supply
                // valid MDX.
                mdx = memberFilterValue;
                selectedAlias = selectedAliasName;
            }
            else
            {
                mdx = $"TM1SUBSETALL([{EscapeMdxName(dimensionName)}].[{EscapeMdxName(dimensionName)}])";
                selectedAlias = selectedAliasName;
            }
            // Sorts wrap the base set. For example, alphabetical ascending over all members gives
            // TM1SORT(TM1SUBSETALL([D].[D]), ASC).
            switch (memberSortType)
            {
                case MemberSortType.Alphabetical:
                    mdx = $"TM1SORT({mdx}, {(sortAscending ? "ASC" : "DESC")})";
                    break;
                case MemberSortType.MemberIndex:
                    mdx = $"TM1SORTBYINDEX({mdx}, {(sortAscending ? "ASC" : "DESC")})";
                    break;
                case MemberSortType.Hierarchical:
                    mdx = "HIERARCHIZE(" + mdx + ")";
                    break;
            }
            var elements = server.GetSubsetElements(dimensionName, dimensionName, mdx, false);
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    var item = new SoltaRoMemberDto()
                    {
                        Name = element.Name,
                        DisplayName = element.Name,
                        Level = element.Level
                    };

                    // The display name falls back to the element name when no alias is set or the
                    // element has no value for it.
                    if (!string.IsNullOrEmpty(selectedAlias) && element.AttributeValues.TryGetValue(selectedAlias, out var dispName))
                    {
                        item.DisplayName = dispName.ToString();
                    }

                    item.AttributeValues = includeAttributesInOutput ?
                        element.AttributeValues.ToDictionary(a => a.Key, a => a.Value.ToString()) :
                        new Dictionary<string, string>(0);

                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets or loads the cached member item list for a specified dimension.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="hierarchyName">The name of the hierarchy.</param>
        /// <returns>A list of cached member items.</returns>
        /// <exception cref="DimensionDoesNotExistException">Thrown when the dimension does not exist.</exception>
        /// <exception cref="HierarchyDoesNotExistException">Thrown when the hierarchy does not exist.</exception>
        private List<MemberCacheItem> GetCachedMembersForDimension(string dimensionName, string hierarchyName)
        {
            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchyExists = CheckHierarchyExists(dimensionName, hierarchyName);
            if (!hierarchyExists)
            {
                throw new HierarchyDoesNotExistException(dimensionName, hierarchyName);
            }
            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(hierarchyName);
            var cachedMembers = hierarchy.GetMembers();
            // An empty hierarchy is fetched again on every call, because an empty list looks the
            // same as one that was never loaded.
            if (cachedMembers.Count == 0)
            {
                // Attribute definitions are loaded before members so that alias lookups on the
                // cached members can be resolved.
                GetOLAPMemberAttributeDefinitions(dimensionName, false);
                var server = GetServer();
                var members = server.GetSubsetElements(dimensionName, hierarchyName, "TM1SUBSETALL([" + EscapeMdxName(dimensionName) + "].[" + EscapeMdxName(hierarchyName) + "])", false);
                if (members != null)
                {
                    foreach (var memberItem in members)
                    {
                        var cacheItem = hierarchy.GetNewMemberTemplate(memberItem.Name);
                        cacheItem.ExistsInOLAPServer = true;
                        cacheItem.RawMemberName = memberItem.Name;
                        cacheItem.Type = GetMemberTypeFromTm1MemberType(memberItem.Type);
                        cacheItem.Level = memberItem.Level;
                        cacheItem.CanRead = true;
                        cacheItem.CanWrite = true;
                        cacheItem.AddOrUpdate(memberItem.AttributeValues);
                        hierarchy.AddOrUpdateMember(cacheItem);
                    }
                }
                cachedMembers = hierarchy.GetMembers();
            }
            return cachedMembers;
        }

        /// <summary>
        /// Gets the cached subset for either a private or public subset with the same name specified.
        /// If a private subset with the specified name exists it is preference.  If a public subset
        /// has been specified by a private subset preference must be given to the subset of the same
        /// privacy.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="hierarchyName">The name of the hierarchy.</param>
        /// <param name="subsetName">The name of the subset.</param>
        /// <returns>A cached subset.</returns>
        /// <exception cref="DimensionDoesNotExistException">Thrown when the dimension does not exist.</exception>
        /// <exception cref="HierarchyDoesNotExistException">Thrown when the hierarchy does not exist.</exception>
        /// <exception cref="SubsetDoesNotExistException">Thrown when the subset does not exist.</exception>
        private SubsetCacheItem GetEffectiveCachedSubsetForDimension(string dimensionName, string hierarchyName, string subsetName)
        {
            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchyExists = CheckHierarchyExists(dimensionName, hierarchyName);
            if (!hierarchyExists)
            {
                throw new HierarchyDoesNotExistException(dimensionName, hierarchyName);
            }
            var subsetExists = CheckSubsetExistsInDimension(dimensionName, subsetName, false) || CheckSubsetExistsInDimension(dimensionName, subsetName, true);
            if (!subsetExists)
            {
                throw new SubsetDoesNotExistException(dimensionName, subsetName);
            }

            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(hierarchyName);
            var privateSubset = hierarchy.GetSubset(subsetName, false);
            var publicSubset = hierarchy.GetSubset(subsetName, true);

            if (publicSubset?.ExistsInOLAPServer == true)
            {
                return publicSubset;
            }
            return privateSubset;
        }

        /// <summary>
        /// Gets the cached subset member list for either a private or public subset with the same name specified.
        /// If a private subset with the specified name exists it is preference.  If a public subset
        /// has been specified by a private subset preference must be given to the subset members of the same
        /// privacy.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <param name="hierarchyName">The name of the hierarchy.</param>
        /// <param name="subsetName">The name of the subset.</param>
        /// <returns>A cached subset.</returns>
        /// <exception cref="DimensionDoesNotExistException">Thrown when the dimension does not exist.</exception>
        /// <exception cref="HierarchyDoesNotExistException">Thrown when the hierarchy does not exist.</exception>
        /// <exception cref="SubsetDoesNotExistException">Thrown when the subset does not exist.</exception>
        private List<MemberCacheItem> GetEffectiveCachedSubsetMembersForDimension(string dimensionName, string hierarchyName, string subsetName)
        {
            var dimensionExists = CheckDimensionExists(dimensionName);
            if (!dimensionExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var hierarchyExists = CheckHierarchyExists(dimensionName, hierarchyName);
            if (!hierarchyExists)
            {
                throw new HierarchyDoesNotExistException(dimensionName, hierarchyName);
            }
            var subsetExists = CheckSubsetExistsInDimension(dimensionName, subsetName, false) || CheckSubsetExistsInDimension(dimensionName, subsetName, true);
            if (!subsetExists)
            {
                throw new SubsetDoesNotExistException(dimensionName, subsetName);
            }
            var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(hierarchyName);
            var privateSubset = hierarchy.GetSubset(subsetName, false);
            var publicSubset = hierarchy.GetSubset(subsetName, true);
            var subsetToCheck = publicSubset?.ExistsInOLAPServer == true ? publicSubset : privateSubset;
            // Stays empty when neither subset version is on the server, for example for "All" or a
            // blank subset name.
            List<MemberCacheItem> cachedMembers = new(0);

            if (subsetToCheck?.ExistsInOLAPServer == true)
            {
                cachedMembers = hierarchy.GetSubsetMemberListCache(subsetToCheck.Name, subsetToCheck.IsPrivate);

                // An empty member list is fetched again on every call, for the same reason as the
                // dimension member cache.
                if (cachedMembers == null || cachedMembers.Count == 0)
                {
                    GetOLAPMemberAttributeDefinitions(dimensionName, false);
                    var server = GetServer();
                    var members = server.GetSubsetElements(dimensionName, hierarchyName, $"DISTINCT(TM1SUBSETTOSET([{EscapeMdxName(dimensionName)}].[{EscapeMdxName(dimensionName)}], \"{EscapeMdxString(subsetName)}\"))", false);
                    if (members != null)
                    {
                        cachedMembers = new List<MemberCacheItem>(members.Count);
                        foreach (var memberItem in members)
                        {
                            var cacheItem = hierarchy.GetNewMemberTemplate(memberItem.Name);
                            cacheItem.ExistsInOLAPServer = true;
                            cacheItem.RawMemberName = memberItem.Name;
                            cacheItem.Type = GetMemberTypeFromTm1MemberType(memberItem.Type);
                            cacheItem.Level = memberItem.Level;
                            cacheItem.CanRead = true;
                            cacheItem.CanWrite = true;
                            cacheItem.AddOrUpdate(memberItem.AttributeValues);
                            cachedMembers.Add(cacheItem);
                        }
                        hierarchy.AddOrUpdateSubsetMemberListCache(subsetToCheck.Name, subsetToCheck.IsPrivate, cachedMembers);
                    }
                }
            }

            return cachedMembers;
        }

        /// <summary>
        /// Checks member existence on the OLAP server for a member names passed in using validation results (whether the member exists or not).
        /// </summary>
        /// <param name="memberList">The list of members that we wish to check existance of.</param>
        /// <param name="dimensionConfigInfo">The dimension configuration for each dimension, if this is null the dimensionName ref will be checked against the server but if it is not null then the dimension referencing will be DimensionID.</param>
        /// <param name="includeAttributesInOutput">Whether to include member attributes in the output for found members.</param>
        /// <param name="validateAgainstSubset">Whether the validation should be done using subsets or just the entire dimension.</param>
        /// <returns>A list of SoltaRoValidateMemberResultDto instances, representing each member.</returns>
        public List<SoltaRoValidateMemberResultDto> ValidateOLAPMemberNames(List<SoltaRoValidateMemberQueryDto> memberList, List<DimensionModel> dimensionConfigInfo, bool includeAttributesInOutput, bool validateAgainstSubset)
        {
            var result = new List<SoltaRoValidateMemberResultDto>(memberList.Count);
            foreach (var validateRequest in memberList)
            {
                var validationResult = new SoltaRoValidateMemberResultDto()
                {
                    OriginalReferenceId = validateRequest.ReferenceId,
                    DimensionName = validateRequest.DimensionName
                };
                var memberDto = new SoltaRoMemberDto()
                {
                    Name = validateRequest.MemberName,
                    DisplayName = validateRequest.MemberName,
                    Level = 0,
                    AttributeValues = new Dictionary<string, string>()
                };
                validationResult.ValidatedMember = memberDto;
                string checkSubset = null;
                string checkSelectedAlias = null;
                MemberCacheItem foundMember;

                // If the dimension config is not null then validate to check it exists
                // and retrieve subset and subset alias settings if there are any.
                if (dimensionConfigInfo != null)
                {
                    // Dimension names are matched with ==, so this match is exact and
                    // case-sensitive, unlike the rest of the class.
                    var dimensionConfig = dimensionConfigInfo.Find(soltaRoDimensionDto => soltaRoDimensionDto.Name == validateRequest.DimensionName);
                    if (dimensionConfig == null)
                    {
                        // Dimension doesn't exist in set.
                        validationResult.IsValid = false;
                        result.Add(validationResult);
                        continue;
                    }
                    var dimensionConfigMetadata = dimensionConfig.GetMetadata<DimensionJEMetadata>();

                    if (!string.IsNullOrWhiteSpace(dimensionConfigMetadata?.Subset))
                    {
                        // A subset in the dimension configuration replaces any subset on the
                        // request. The request object itself is changed.
                        validateRequest.SubsetName = dimensionConfigMetadata.Subset;
                        // The configured alias override is carried in checkSubset, which below is
                        // used as the selected alias.
                        checkSubset = dimensionConfigMetadata.SubsetAliasOverride;
                    }
                }

                // If a subset name is specified on the member validation query,
                // also supply this to the validation to limit the results to only
                // what's avaialble in a specified subset.
                if (!string.IsNullOrEmpty(validateRequest.SubsetName))
                {
                    bool memberExists;
                    if (validateAgainstSubset)
                    {
                        memberExists = CheckMemberExistsInSubset(validateRequest.DimensionName, validateRequest.SubsetName, checkSubset, validateRequest.MemberName, out foundMember);
                    }
                    else
                    {
                        // With validateAgainstSubset false, the subset only affects which alias is
                        // chosen, not whether the member is valid.
                        memberExists = CheckMemberExistsInDimension(validateRequest.DimensionName, validateRequest.MemberName, out foundMember);
                    }

                    // Set the display name using the referenced subset alias setting if one exists..
                    // If no subset alias could be determined then the subset it exists in does not exist
                    // and we don't want to specify a subset alias that won't be valid.
                    if (string.IsNullOrEmpty(checkSubset))
                    {
                        // An empty string (not null) means no alias. StripSpacesFromString below
                        // is then given "" rather than null.
                        checkSelectedAlias = GetSubsetAliasSetting(validateRequest.DimensionName, validateRequest.SubsetName) ?? "";
                    }
                    else
                    {
                        checkSelectedAlias = checkSubset;
                    }

                    validationResult.IsValid = memberExists;
                }
                else
                {
                    validationResult.IsValid = CheckMemberExistsInDimension(validateRequest.DimensionName, validateRequest.MemberName, out foundMember);
                }

                // Set member properties from validation.
                if (validationResult.IsValid)
                {
                    // RawMemberName is the name as returned by the server, so callers get the
                    // server's spelling rather than their own input.
                    validationResult.ValidatedMember.Name = foundMember.RawMemberName;
                    validationResult.ValidatedMember.Level = foundMember.Level;

                    bool setDisplayName = false;
                    string displayNameAttr = null;
                    var attributeValues = foundMember.GetAttributeValues();
                    // The alias display name can only be applied when attributes are included,
                    // because the alias is found while copying them.
                    if (includeAttributesInOutput)
                    {
                        // Get the selected alias attribute if it exists on the member
                        // or use the default alias.
                        string useAliasName = StringHelperFunctions.StripSpacesFromString(checkSelectedAlias).ToUpperInvariant();
                        foreach (var attr in attributeValues)
                        {
                            validationResult.ValidatedMember.AttributeValues.Add(attr.Key, attr.Value.ToString());
                            // Attribute names are compared without spaces and ignoring case. For
                            // example, "Long Name" matches "longname".
                            if (StringHelperFunctions.StripSpacesFromString(attr.Key).ToUpperInvariant() == useAliasName)
                            {
                                setDisplayName = true;
                                displayNameAttr = attr.Key;
                            }
                        }
                    }

                    // Apply the selected alias attribute value for the member to the return value.
                    if (setDisplayName && displayNameAttr != null)
                    {
                        string overrideDisplayName = (string)attributeValues[displayNameAttr];
                        // An empty alias value keeps the member name as the display name.
                        if (!string.IsNullOrEmpty(overrideDisplayName))
                        {
                            validationResult.ValidatedMember.DisplayName = overrideDisplayName;
                        }
                    }
                }

                result.Add(validationResult);
            }
            return result;
        }

        /// <summary>
        /// Determines whether Cube exists returns true or false.
        /// </summary>
        /// <param name="cubeName">The cube name.</param>
        /// <returns>True, if it exists.</returns>
        private bool CheckCubeExists(string cubeName)
        {
            try
            {
                // This call fills the cube cache before the lookup. Any failure counts as "does
                // not exist".
                var allCubeNames = GetAllOLAPServerCubeNames();
                return GetCache().GetCube(cubeName)?.ExistsInOLAPServer ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether Dimension exists returns true or false.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension.</param>
        /// <returns>True, if it exists.</returns>
        private bool CheckDimensionExists(string dimensionName)
        {
            try
            {
                // This call fills the dimension cache before the lookup. Any failure counts as
                // "does not exist".
                var allDimensionNames = GetAllOLAPServerDimensionNames();
                return GetCache().GetDimension(dimensionName)?.ExistsInOLAPServer ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether a dimension hierarchy by the specified name exists.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension to check.</param>
        /// <param name="hierarchyName">The name of the hierarchy to check.</param>
        /// <returns>True, if the hierarchy exists.</returns>
        private bool CheckHierarchyExists(string dimensionName, string hierarchyName)
        {
            try
            {
                var allDimensionNames = GetAllOLAPServerDimensionNames();
                var hierarchy = GetCache().GetDimension(dimensionName)?.GetHierarchy(hierarchyName);
                return hierarchy?.ExistsInOLAPServer ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queries the specified TM1 instance and dimension for the specified public or private subset.
        /// </summary>
        /// <param name="dimensionName">The name of the TM1 dimension to check.</param>
        /// <param name="subsetName">The name of the subset to check the existence of.</param>
        /// <param name="isPublic">If true, only public subsets will be checked, if false, only private subsets.</param>
        /// <returns>True, if the subset exists in the dimension. False, if it or the dimension do not exist.</returns>
        private bool CheckSubsetExistsInDimension(string dimensionName, string subsetName, bool isPublic)
        {
            if (!CheckDimensionExists(dimensionName))
            {
                return false;
            }

            // "All" and a blank name count as existing in every dimension that exists, whether
            // checking public or private.
            if (_tm1Comparer.Equals("All", subsetName) || string.IsNullOrWhiteSpace(subsetName))
            {
                return true;
            }

            try
            {
                // This call fills the subset cache for the dimension before the lookup.
                var allSubsets = GetOLAPDimensionSubsets(dimensionName, false);
                var subset = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName).GetSubset(subsetName, !isPublic);
                return subset?.ExistsInOLAPServer ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the selected alias setting for a subset by the name provided.  This subset must exist on the dimension and if both a private and public
        /// subset exist with the same name preference will be given to the public subset.
        /// </summary>
        /// <param name="dimensionName">The dimension this subset is defined in.</param>
        /// <param name="subsetName">The name of the subset.</param>
        /// <returns>The subset alias.</returns>
        private string GetSubsetAliasSetting(string dimensionName, string subsetName)
        {
            if (_tm1Comparer.Equals("All", subsetName) || string.IsNullOrWhiteSpace(subsetName))
            {
                return null;
            }

            var hierarchy = GetCache().GetDimension(dimensionName)?.GetHierarchy(dimensionName);

            if (CheckSubsetExistsInDimension(dimensionName, subsetName, true))
            {
                return hierarchy.GetSubset(subsetName, false).SelectedAlias;
            }
            else if (CheckSubsetExistsInDimension(dimensionName, subsetName, false))
            {
                return hierarchy.GetSubset(subsetName, true).SelectedAlias;
            }

            return null;
        }

        /// <summary>
        /// Determines whether a dimension member attribute by the specified name exists.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension to check.</param>
        /// <param name="attributeName">The name of the attribute to check.</param>
        /// <returns>True, if the attribute exists.</returns>
        private bool CheckMemberAttributeExistsInDimension(string dimensionName, string attributeName)
        {
            if (!CheckDimensionExists(dimensionName))
            {
                return false;
            }
            if (!CheckHierarchyExists(dimensionName, dimensionName))
            {
                return false;
            }
            try
            {
                // This call fills the attribute definition cache before the lookup.
                var allAttributes = GetOLAPMemberAttributeDefinitions(dimensionName, false);
                var memberAttributeDefinition = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName).GetMemberAttribute(attributeName);
                return memberAttributeDefinition?.ExistsInOLAPServer ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a numeric attribute value for the member specified.  Returns 0 if the attribute is not
        /// numeric or doesn't exist.
        /// </summary>
        /// <param name="server">The TM1 server instance.</param>
        /// <param name="dimensionName">The name of the dimension where the member exists.</param>
        /// <param name="memberName">The name of the member.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the value of.</param>
        /// <returns>The value of the attribute.</returns>
        private int GetMemberAttributeValue(IServer server, string dimensionName, string memberName, string attributeName)
        {
            try
            {
                // Verify attribute exists.
                if (!CheckMemberAttributeExistsInDimension(dimensionName, attributeName))
                {
                    return 0;
                }

                // The member cache is filled first, so that the cached attribute value below can
                // be used when present.
                GetCachedMembersForDimension(dimensionName, dimensionName);
                // Get attribute direct from member object.
                var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);
                var attributeDef = hierarchy.GetMemberAttribute(attributeName);
                if (hierarchy.IsMemberInCache(memberName))
                {
                    var cachedMember = hierarchy.GetMember(memberName);
                    if (cachedMember != null && attributeDef != null)
                    {
                        var attributeValues = cachedMember.GetAttributeValues();
                        if (attributeValues.TryGetValue(attributeDef.Name, out var attrVal))
                        {
                            // Only whole numbers parse. A value such as "-1.0" or "1.5" gives 0.
                            if (int.TryParse(attrVal.ToString(), out int numAttrVal))
                            {
                                return numAttrVal;
                            }
                            return 0;
                        }
                    }
                }

                // Otherwise get the member attributes.
                if (!server.Dimensions.Exists(dimensionName))
                {
                    throw new DimensionDoesNotExistException(dimensionName);
                }

                var element = server.GetSubsetElementByElementName(dimensionName, "All", memberName, true, true);
                var attributeValues2 = element.AttributeValues;
                // A missing attribute reads as "0".
                if (int.TryParse((attributeValues2.TryGetValue(attributeName, out var attrVal2) ? attrVal2 : "0").ToString(), out int numAttrVal2))
                {
                    return numAttrVal2;
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks member existence only at the root level of the TM1 server for a given dimension with an optional 
        /// subset qualifier.
        /// </summary>
        /// <param name="dimensionName">The dimension where the lookup is to occur.  The dimension name and hierarchy name must be identical. (Root of the dimension.)</param>
        /// <param name="memberName">The name of the member to lookup.</param>
        /// <param name="foundMember">The cache member with additional data populated if the member is found in the dimension.</param>
        private bool CheckMemberExistsInDimension(string dimensionName, string memberName, out MemberCacheItem foundMember)
        {
            try
            {
                var dimensionExists = CheckDimensionExists(dimensionName);
                var hierarchyExists = CheckHierarchyExists(dimensionName, dimensionName);
                if (!dimensionExists || !hierarchyExists)
                {
                    foundMember = null;
                    return false;
                }

                // This preloads every member, so most lookups are answered from the cache without
                // calling the server.
                var cachedMembers = GetCachedMembersForDimension(dimensionName, dimensionName);
                var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);

                if (hierarchy.IsMemberInCache(memberName))
                {
                    var cachedMember = hierarchy.GetMember(memberName);
                    if (cachedMember.ExistsInOLAPServer)
                    {
                        foundMember = cachedMember;
                        return true;
                    }
                    else
                    {
                        foundMember = null;
                        return false;
                    }
                }

                var server = GetServer();
                var result = server.GetSubsetElementByElementName(dimensionName, "All", memberName, true, true);
                MemberCacheItem cachedItem;
                if (result != null)
                {
                    cachedItem = new MemberCacheItem
                    {
                        ExistsInOLAPServer = true,
                        Name = memberName,
                        RawMemberName = result.Name,
                        Type = GetMemberTypeFromTm1MemberType(result.Type),
                        Level = result.Level
                    };

                    // Read all attributes.  If later we need to check read access for an attribute value that's
                    // not in the dictionary, we can fall back to reading that value explicitly.
                    cachedItem.AddOrUpdate(result.AttributeValues);
                }
                else
                {
                    cachedItem = new MemberCacheItem
                    {
                        ExistsInOLAPServer = false,
                        Name = memberName,
                        RawMemberName = memberName,
                        Type = CacheMemberType.MemberTypeUnknown,
                        Level = 0
                    };
                }
                // A member not found on the server is cached as non-existent, so repeat checks for
                // it skip the server.
                hierarchy.AddOrUpdateMember(cachedItem);
                foundMember = result != null ? cachedItem : null;
                return foundMember != null;
            }
            catch
            {
                foundMember = null;
                return false;
            }
        }

        /// <summary>
        /// Checks member existence within a specified TM1 dimension subset.
        /// </summary>
        /// <param name="dimensionName">The name of the dimension where the subset exists.</param>
        /// <param name="subsetName">The name of the subset to check.</param>
        /// <param name="selectedAlias">The selected alias for this subset.</param>
        /// <param name="memberName">The name of the member to lookup.</param>
        /// <param name="foundMember">The cache member with additional data populated if the member is found in the dimension and subset.</param>
        private bool CheckMemberExistsInSubset(string dimensionName, string subsetName, string selectedAlias, string memberName, out MemberCacheItem foundMember)
        {
            try
            {
                var isFound = true;

                if (!CheckMemberExistsInDimension(dimensionName, memberName, out foundMember))
                {
                    foundMember = null;
                    return false;
                }

                // Check to see if the member is in the subset.  Since tm1 does not like
                // attribute expansion unless the subset specified is a leaf only subset or the
                // member attribute specified is on a leaf member, we need to specifically check
                // each member using the INTERSECT funciton.
                var mdxDimension = EscapeMdxName(dimensionName);
                var mdxMember = EscapeMdxName(memberName);
                // "All" or a blank subset name checks against the whole dimension. Any other name
                // checks against that subset.
                var mdx = _tm1Comparer.Equals("All", subsetName) || string.IsNullOrWhiteSpace(subsetName)
                    ? $"DISTINCT(INTERSECT( {{[{mdxDimension}].[{mdxDimension}].[{mdxMember}]}}, TM1SUBSETALL([{mdxDimension}].[{mdxDimension}])))"
                    : $"DISTINCT(INTERSECT( {{[{mdxDimension}].[{mdxDimension}].[{mdxMember}]}}, TM1SUBSETTOSET([{mdxDimension}].[{mdxDimension}], \"{EscapeMdxString(subsetName)}\"))";

                var hierarchy = GetCache().GetDimension(dimensionName).GetHierarchy(dimensionName);
                if (hierarchy is not null)
                {
                    var cachedMembers = GetEffectiveCachedSubsetMembersForDimension(dimensionName, dimensionName, subsetName);
                    if (cachedMembers != null)
                    {
                        if (CheckSubsetExistsInDimension(dimensionName, subsetName, false))
                        {
                            // Cached subset membership is used when available. A miss there still
                            // falls through to the direct server query below.
                            if (hierarchy.IsSubsetInCache(subsetName, true) && hierarchy.IsSubsetInMemberCache(subsetName, true))
                            {
                                isFound = hierarchy.IsSubsetMemberInMemberCache(subsetName, true, foundMember.RawMemberName);
                            }
                        }
                        else if (CheckSubsetExistsInDimension(dimensionName, subsetName, true)
                            && hierarchy.IsSubsetInCache(subsetName, false)
                            && hierarchy.IsSubsetInMemberCache(subsetName, false))
                        {
                            isFound = hierarchy.IsSubsetMemberInMemberCache(subsetName, false, foundMember.RawMemberName);
                        }
                    }
                    else
                    {
                        isFound = false;
                    }

                    if (isFound)
                    {
                        return true;
                    }

                    var server = GetServer();
                    // Check subset directly.
                    isFound = server.GetSubsetElementList(dimensionName, dimensionName, mdx, selectedAlias, false).Count > 0;
                }

                if (!isFound)
                {
                    foundMember = null;
                    return false;
                }

                return true;
            }
            catch
            {
                foundMember = null;
                return false;
            }
        }

        /// <summary>
        /// Creates objects on the olap server.
        /// </summary>
        /// <param name="actionList">A list of required actions (items) to create on the OLAP server.</param>
        public void ExecuteMetadataActionsOnOLAPServer(List<OLAPServerMetadataAction> actionList)
        {
            foreach (var action in actionList)
            {
                // Every action needs an existing parent dimension. A missing one throws part-way
                // through, and earlier actions in the list stay applied.
                if (!CheckDimensionExists(action.ParentObjectName))
                {
                    throw new DimensionDoesNotExistException(action.ParentObjectName);
                }
                var server = GetServer();
                var cache = GetCache();
                if (action.ActionType == OLAPServerActionType.Add)
                {
                    if (!cache.IsDimensionInCache(action.ParentObjectName))
                    {
                        cache.AddOrUpdateDimension(new DimensionCacheItem
                        {
                            Name = action.ParentObjectName,
                            ExistsInOLAPServer = true,
                            CanRead = true,
                            CanWrite = true
                        });
                    }
                    var dimension = cache.GetDimension(action.ParentObjectName);
                    // The hierarchy with the same name as the dimension is always written back to
                    // the cache, so the cache calls below always find it.
                    dimension.AddOrUpdateHierarchy(new HierarchyCacheItem
                    {
                        Name = action.ParentObjectName,
                        ExistsInOLAPServer = true,
                        CanRead = true,
                        CanWrite = true
                    });
                    var hierarchy = dimension.GetHierarchy(action.ParentObjectName);
                    var mdxParentName = EscapeMdxName(action.ParentObjectName);
                    switch (action.ObjectType)
                    {
                        case OLAPServerObjectType.SubsetPublic:
                            // Creation only happens when the subset is missing, so repeating an
                            // action does not create a duplicate.
                            if (!CheckSubsetExistsInDimension(action.ParentObjectName, action.ObjectName, true))
                            {
                                // New subsets hold all level-0 members of the dimension, sorted
                                // ascending.
                                server.Dimensions.AddSubset(action.ParentObjectName, action.ParentObjectName, action.ObjectName,
                                    $"TM1SORT(TM1FILTERBYLEVEL(TM1SUBSETALL([{mdxParentName}].[{mdxParentName}]), 0), ASC)", null, false, true);
                                hierarchy.AddOrUpdateSubset(new SubsetCacheItem
                                {
                                    ExistsInOLAPServer = true,
                                    IsPrivate = false,
                                    Name = action.ObjectName,
                                    SelectedAlias = null
                                });
                            }
                            break;
                        case OLAPServerObjectType.SubsetPrivate:
                            if (!CheckSubsetExistsInDimension(action.ParentObjectName, action.ObjectName, false))
                            {
                                server.Dimensions.AddSubset(action.ParentObjectName, action.ParentObjectName, action.ObjectName,
                                    $"TM1SORT(TM1FILTERBYLEVEL(TM1SUBSETALL([{mdxParentName}].[{mdxParentName}]), 0), ASC)", null, false, false);
                                hierarchy.AddOrUpdateSubset(new SubsetCacheItem
                                {
                                    ExistsInOLAPServer = true,
                                    IsPrivate = true,
                                    Name = action.ObjectName,
                                    SelectedAlias = null
                                });
                            }
                            break;
                        case OLAPServerObjectType.MemberAttributeAlias:
                            // Each attribute is created only if an attribute with that name does
                            // not already exist, whatever its type.
                            if (!CheckMemberAttributeExistsInDimension(action.ParentObjectName, action.ObjectName))
                            {
                                server.Dimensions.AddMemberAttribute(action.ParentObjectName, action.ParentObjectName,
                                    action.ObjectName, AttributeType.Alias);
                                hierarchy.AddOrUpdateMemberAttribute(new AttributeCacheItem
                                {
                                    ExistsInOLAPServer = true,
                                    Name = action.ObjectName,
                                    Type = CacheAttributeType.MemberAttributeTypeAlias
                                });
                            }
                            break;
                        case OLAPServerObjectType.MemberAttributeText:
                            if (!CheckMemberAttributeExistsInDimension(action.ParentObjectName, action.ObjectName))
                            {
                                server.Dimensions.AddMemberAttribute(action.ParentObjectName, action.ParentObjectName,
                                    action.ObjectName, AttributeType.String);
                                hierarchy.AddOrUpdateMemberAttribute(new AttributeCacheItem
                                {
                                    ExistsInOLAPServer = true,
                                    Name = action.ObjectName,
                                    Type = CacheAttributeType.MemberAttributeTypeString
                                });
                            }
                            break;
                        case OLAPServerObjectType.MemberAttributeNumeric:
                            if (!CheckMemberAttributeExistsInDimension(action.ParentObjectName, action.ObjectName))
                            {
                                server.Dimensions.AddMemberAttribute(action.ParentObjectName, action.ParentObjectName,
                                    action.ObjectName, AttributeType.Numeric);
                                hierarchy.AddOrUpdateMemberAttribute(new AttributeCacheItem
                                {
                                    ExistsInOLAPServer = true,
                                    Name = action.ObjectName,
                                    Type = CacheAttributeType.MemberAttributeTypeNumeric
                                });
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of SoltaRoMemberDto items that represent each member available in an intercompany hierarchy for an account dimension.
        /// </summary>
        /// <param name="dimensionName">The account dimension to retrieve intercompany hierarchy items from.</param>
        /// <param name="selectedAliasName">An optional member attribute to be used as the member's display name in the output.</param>
        /// <param name="memberSortType">The order to return the list in.</param>
        /// <param name="sortAscending">Specifies whether the sort order in memberSortType is sorted ascending or descending.</param>
        /// <returns>A list of included intercompany account hierarchy members from the specified dimension.</returns>
        /// <exception cref="DimensionDoesNotExistException">If the requested dimension does not exist, a DimensionDoesNotExistException will be thrown.</exception>
        public List<SoltaRoMemberDto> GetOLAPIntercompanyHierarchyPossibilities(string dimensionName, string selectedAliasName,
                                                            MemberSortType memberSortType, bool sortAscending)
        {
            var results = new List<SoltaRoMemberDto>();

            var dimExists = CheckDimensionExists(dimensionName);
            if (!dimExists)
            {
                throw new DimensionDoesNotExistException(dimensionName);
            }
            var mdxDimension = EscapeMdxName(dimensionName);
            // All members minus level-0 members leaves only consolidated members, which are the
            // possible hierarchy tops.
            var mdx = $"EXCEPT(TM1SUBSETALL([{mdxDimension}].[{mdxDimension}]),TM1FILTERBYLEVEL(TM1SUBSETALL([{mdxDimension}].[{mdxDimension}]), 0))";
            switch (memberSortType)
            {
                case MemberSortType.Alphabetical:
                    mdx = $"TM1SORT({mdx},{(sortAscending ? "ASC" : "DESC")})";
                    break;
                case MemberSortType.MemberIndex:
                    mdx = $"TM1SORTBYINDEX({mdx},{(sortAscending ? "ASC" : "DESC")})";
                    break;
                case MemberSortType.Hierarchical:
                    mdx = "HIERARCHIZE(" + mdx + ")";
                    break;
            }
            var server = GetServer();
            var elements = server.GetSubsetElements(dimensionName, dimensionName, mdx, false);
            foreach (var element in elements)
            {
                var item = new SoltaRoMemberDto()
                {
                    Name = element.Name,
                    DisplayName = selectedAliasName == null || !element.AttributeValues.ContainsKey(selectedAliasName) ? element.Name
                                : ((string)element.AttributeValues[selectedAliasName] ?? element.Name),
                    Level = element.Level,
                    AttributeValues = new Dictionary<string, string>(0)
                };

                results.Add(item);
            }

            return results;
        }

        /// <summary>
        /// Gets the value of a cube cell on the TM1 server from the specified memberReferences.
        /// </summary>
        /// <param name="cubeName">The name of the cube.</param>
        /// <param name="accountDimensionName">The name of the dimension that represents the account dimension (if applicable, may be null).</param>
        /// <param name="crAsNegativeAttributeName">The name of the attribute that represents a negation setting for accounts (if applicable, may be null).</param>
        /// <param name="valueRequests">A list of references to cells that we need to retrieve the value of.</param>
        /// <returns>A list of cube cell values in the same order that they were requested.</returns>
        /// <exception cref="CubeDoesNotExistException">If the cube does not exist, a CubeDoesNotExistException will be thrown.</exception>
        public List<SoltaRoCubeCellValueDto> GetOLAPCubeValues(string cubeName, string accountDimensionName, string crAsNegativeAttributeName, List<SoltaRoCubeCellQueryDto> valueRequests)
        {
            var cubeExists = CheckCubeExists(cubeName);
            if (!cubeExists)
            {
                throw new CubeDoesNotExistException(cubeName);
            }

            var results = new List<SoltaRoCubeCellValueDto>(valueRequests.Count);
            if (valueRequests.Count == 0)
            {
                return results;
            }

            var server = GetServer();
            var cube = server.Cubes[cubeName];
            bool cubeHasSandboxesDim = GetOLAPCubeHasSandboxesDimension(cubeName);
            // This list leaves out Sandboxes, so member counts are checked against the dimensions
            // without it.
            var cubeDimensionNames = GetOLAPCubeDimensionNames(cubeName); // retrieve ordered list of dimension names in cube, this is either the dims or the dims minus the sandboxes dimension.
            _logger.LogDebug($"Values to retrieve: '{valueRequests.Count}'.");
            var cubeDimLen = cubeDimensionNames.Count;
            // Lookups use _tm1Comparer, so request dimension names are matched the same way as
            // cube names.
            var elementLookup = new Dictionary<string, int>(cubeDimLen, _tm1Comparer);
            for (int ind = 0; ind < cubeDimLen; ind++)
            {
                elementLookup.Add(cubeDimensionNames[ind], ind);
            }
            _logger.LogDebug($"Dimensions in cube: '{string.Join(",", elementLookup.Keys.ToList())}'.");
            var cellsetMembers = new List<List<ICellTupleItem>>(valueRequests.Count);
            // This array is shared by all requests. A valid request has one member per cube
            // dimension, so each slot is overwritten before the array is read again.
            var targetElements = new string[cubeDimLen];
            var errorsByIndex = new Dictionary<int, int>(valueRequests.Count);
            foreach (var request in valueRequests)
            {
                var result = new SoltaRoCubeCellValueDto() { OriginalReferenceId = request.ReferenceId, CrAsNegative = false };
                // A request with the wrong member count is left as an Error placeholder and never
                // sent to the server.
                if (cubeDimLen != request.MemberNames.Count)
                {
                    _logger.LogDebug($"Cannot retrieve cube value: wrong number of dims ({cubeDimLen} <> {request.MemberNames.Count}.");
                    result.ErrorMessage = $"The number of cube dimension members specified is incorrect is incorrect.  Expected: {cubeDimensionNames.Count}.";
                    result.IsReadOnly = true;
                    result.NoWriteReason = CubeValueNoWriteReason.Error;
                    result.ValueType = CubeValueType.Error;
                    result.StringValue = null;
                }
                else
                {
                    foreach (var ind in request.MemberNames)
                    {
                        var dimName = ind.Key;
                        if (!elementLookup.ContainsKey(dimName))
                        {
                            var errorMessage = $"Retrieving cube value failed: the specified dimension '{dimName}' does not exist in cube '{cubeName}'.";
                            _logger.LogDebug(errorMessage);
                            result.ErrorMessage = errorMessage;
                            result.IsReadOnly = true;
                            result.NoWriteReason = CubeValueNoWriteReason.Error;
                            result.ValueType = CubeValueType.Error;
                            result.StringValue = null;
                            // Only this member is skipped. Because ErrorMessage is now set, the
                            // request is left out of the cellset below.
                            continue;
                        }
                        else
                        {
                            _logger.LogDebug($"Retrieving cube value: dimension '{dimName}' and element '{ind.Value}'.");
                            targetElements[elementLookup[dimName]] = ind.Value;
                        }
                    }

                    if (result.ErrorMessage == null)
                    {
                        // Lookup whether this cell value needs to be credited as negative if the account dimension and negative attribute are specified.
                        if (!string.IsNullOrEmpty(accountDimensionName) && !string.IsNullOrEmpty(crAsNegativeAttributeName)
                            && request.MemberNames.ContainsKey(accountDimensionName))
                        {
                            // The credit-as-negative flag is set only when the attribute reads as
                            // exactly -1. A missing attribute, a non-integer value or a lookup
                            // failure reads as 0.
                            if (GetMemberAttributeValue(server, accountDimensionName, request.MemberNames[accountDimensionName], crAsNegativeAttributeName) == -1)
                            {
                                result.CrAsNegative = true;
                                _logger.LogDebug($"Retrieving cube value: credit as negative for value is true.");
                            }
                        }

                        // Retrieve value and other associated info.
                        errorsByIndex.Add(cellsetMembers.Count, results.Count);
                        // TM1 fix - Sandbox dimension has to be the first dimension in the cellset
                        // or ALL the returned values in the cellset are not correct.
                        var cellsetMemberInfo = targetElements.Select(name => (ICellTupleItem)new CellMemberTupleItem(name)).ToList();
                        if (cubeHasSandboxesDim)
                        {
                            // The Sandboxes dimension is dropped from the cached dimension list,
                            // so it is put back here as the first tuple item, pinned to "Base".
                            // Without it the tuple is one member short, and per the note above
                            // every value in the cellset comes back wrong.
                            cellsetMemberInfo.Insert(0, new CellMemberTupleItem("Base"));
                        }
                        cellsetMembers.Add(cellsetMemberInfo);
                    }
                }

                // Add placeholder results to results list to be updated when we are processing the returned values.
                results.Add(result);
            }
            var index = 0;
            List<CubeValueResult> valueResults;
            try
            {
                valueResults = cube.GetValues(cellsetMembers, true, 0, false, null, new CellRequestOptions()
                {
                    ConsolidatedStatus = true,
                    RuleDerivedStatus = true,
                    UpdateableStatus = true

                });
            }
            catch (Exception ex)
            {
                throw new CubeValueBatchRequestInvalidException("Failed to retrieve the batch of requested cube values.", ex);
            }


            // Results are matched to requests by position alone, so a count mismatch makes every
            // mapping unreliable and the whole batch is rejected.
            if (valueResults == null || cellsetMembers.Count != valueResults.Count)
            {
                throw new CubeValueBatchRequestInvalidException("Retrieved a different number of values than requested. Was: '" +
                    (valueResults?.Count ?? 0) + "'. Expected '" + cellsetMembers.Count + "'.");
            }

            foreach (var value in valueResults)
            {
                try
                {
                    if (errorsByIndex.TryGetValue(index, out var valueIndex))
                    {
                        var result = results[valueIndex];
                        result.ErrorMessage = value.IsError ? "The cell value calculates as an error." : null;
                        // A cell counts as writable only when the server reports that updates are
                        // supported. Any other cell gets the reason NoAccess, which
                        // UpdateOLAPCubeValues treats as "cannot write".
                        result.IsReadOnly = !value.IsUpdateSupported();
                        result.NoWriteReason = !result.IsReadOnly ? CubeValueNoWriteReason.CanWrite : CubeValueNoWriteReason.NoAccess;
                        _logger.LogDebug($"Retrieved cube value '{value.Value}'. Is read only: {result.NoWriteReason != CubeValueNoWriteReason.CanWrite}.");
                        if (value.Value is double v)
                        {
                            result.ValueType = CubeValueType.Numeric;
                            result.NumericValue = v;
                            result.StringValue = null;
                        }
                        else
                        {
                            result.ValueType = CubeValueType.String;
                            result.NumericValue = 0.0d;
                            // Any value that is not a double, including a string cell, is returned
                            // as text with NumericValue set to 0.
                            result.StringValue = value.Value.ToString();
                        }
                    }
                    else
                    {
                        _logger.LogError($"Index of returned cube value '{index}' doesn't appear to have a corresponding request.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error matching cube value with request. Value index '{index}' and elements: {string.Join(",", value)}.");

                }
                index++;
            }

            foreach (var result in results)
            {
                // Any placeholder still typed Error here never got a server value, so its message
                // is replaced with a generic one that carries its reference id.
                if (result.ValueType == CubeValueType.Error)
                {
                    var errorMessage = $"Unable to successfully retrieve a value for this request at id: '{result.OriginalReferenceId}'.";
                    _logger.LogError(errorMessage);
                    result.ErrorMessage = errorMessage;
                    result.IsReadOnly = true;
                    result.NoWriteReason = CubeValueNoWriteReason.Error;
                    result.ValueType = CubeValueType.Error;
                    result.StringValue = null;
                }
            }

            return results;
        }

        /// <summary>
        /// This method takes a list of string elements and combines them in order using a pipe delimiter.
        /// </summary>
        /// <param name="elements">The elements to put in order and join using a pipe character delimiter.</param>
        /// <returns>The string join with all elements.</returns>
        private string GetTupleKey(List<string> elements)
        {
            return string.Join('|', elements);
        }

        /// <summary>
        /// Updates the value of a cube cell on the TM1 server from the specified memberReferences.
        /// </summary>
        /// <param name="cubeName">The name of the cube.</param>
        /// <param name="valuePutRequests">A list of references to cells that we need to update the value of.</param>
        /// <returns>A SoltaRoCubeCellUpdateResultDto instance containing the result of the update.</returns>
        /// <exception cref="CubeDoesNotExistException">If the cube does not exist, a CubeDoesNotExistException will be thrown.</exception>
        public List<SoltaRoCubeCellUpdateResultDto> UpdateOLAPCubeValues(string cubeName, List<SoltaRoCubeCellUpdateRequestDto> valuePutRequests)
        {
            List<SoltaRoCubeCellValueDto> cachedValues;
            try
            {
                // The cells are read before anything is written, so that invalid or read-only
                // cells stop the whole batch before a change set is opened.
                cachedValues = GetOLAPCubeValues(cubeName, null, null,
                                                            valuePutRequests.Select(req => new SoltaRoCubeCellQueryDto()
                                                            {
                                                                MemberNames = req.TargetCell.MemberNames,
                                                                ReferenceId = req.TargetCell.ReferenceId
                                                            }).ToList());
            }
            catch(Exception ex)
            {
                // probably due to lack of permissions to read/write cube
                // or lack of permissions to cell.
                _logger.LogError("Failed to retrieve existing values before applying cube value updates. Operation failed.", ex);
                throw;
            }


            var results = new List<SoltaRoCubeCellUpdateResultDto>(valuePutRequests.Count);

            // Checking results of getting all the cube values prior to performing update.
            foreach (var value in cachedValues)
            {
                var result = new SoltaRoCubeCellUpdateResultDto()
                {
                    NoWriteReason = value.NoWriteReason,
                    OriginalReferenceId = value.OriginalReferenceId,
                    ErrorMessage = value.ErrorMessage,
                    IsReadOnly = value.IsReadOnly

                };
                results.Add(result);
            }

            // The batch is all or nothing. One invalid cell throws here, and no value is written.
            if (cachedValues.Any(value => value.ValueType == CubeValueType.Error))
            {
                _logger.LogError("Failed to perform cube value updates. One or more referenced cube values are invalid.");
                throw new CubeValueBatchRequestInvalidException("Unable to perform cube value updates because one or more requested values are invalid.");
            }

            // CanWrite is the reason GetOLAPCubeValues gives only to writable cells, so any other
            // reason means at least one cell is read-only.
            if (cachedValues.Any(value => value.NoWriteReason != CubeValueNoWriteReason.CanWrite))
            {
                _logger.LogError("Failed to perform cube value updates. One or more referenced cube values cannot be written to.");
                throw new CubeValueBatchRequestInvalidException("Unable to perform cube value updates because one or more requested values cannot be written to.");
            }

            if (results.Count != valuePutRequests.Count)
            {
                _logger.LogError("Failed to perform cube value updates. One or more referenced cube values could not be retrieved.");
                throw new CubeValueBatchRequestInvalidException("Unable to perform cube value updates because one or more requested values could not be retrieved.");
            }


            var server = GetServer();
            var cube = server.Cubes[cubeName];
            var cubeDimensionNames = GetOLAPCubeDimensionNames(cubeName); // retrieve ordered list of dimension names in cube
            var cubeDimLen = cubeDimensionNames.Count;

            var elementLookup = new Dictionary<string, int>(cubeDimLen, _tm1Comparer);
            for (int ind = 0; ind < cubeDimLen; ind++)
            {
                elementLookup.Add(cubeDimensionNames[ind], ind);
            }

            var tmpElements = new string[cubeDimLen];
            var index = 0;
            var sendValues = new List<Tuple<List<string>, object>>();
            foreach (var request in valuePutRequests)
            {
                var result = results[index];
                try
                {
                    foreach (var ind in request.TargetCell.MemberNames)
                    {
                        // The cells were already checked when they were read, so an unknown
                        // dimension name here throws KeyNotFound. Only this request is marked
                        // failed.
                        tmpElements[elementLookup[ind.Key]] = ind.Value;
                    }
                    // ToList copies the shared array, so later requests do not overwrite this
                    // tuple.
                    sendValues.Add(new Tuple<List<string>, object>(tmpElements.ToList(), request.Value));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error updating cube value as requested. Value index '{index}' and elements: {string.Join(",", request.TargetCell.MemberNames.Select(m => "[" + m.Key + "].[" + m.Value))}");

                    result.ErrorMessage = "Error updating cube value as requested";
                    result.Result = false;
                }
                index++;
            }
            try
            {
                // Every value is sent inside one change set, and every result is given that change
                // set id as its TransactionId.
                var changeSetId = StartChangeSet(server);
                _logger.LogDebug("Updating values for cube '" + cubeName + "'.");
                cube.SetValues(sendValues, changeSetId, true);
                _logger.LogDebug("Finished updating values for cube '" + cubeName + "'.");
                CloseChangeSet(server, changeSetId);
                // Results are marked successful only after both SetValues and ChangeSetEnd return
                // without throwing.
                results.ForEach(r =>
                {
                    r.TransactionId = changeSetId;
                    r.Result = true;
                });
            }
            catch(Exception ex)
            {
                string errorMessage = "Error performing cube value batch update";
                _logger.LogError(ex, errorMessage);

                // A failure anywhere in the write or the close marks every result as failed,
                // including results that already carried their own error.
                results.ForEach(r =>
                {
                    r.ErrorMessage = errorMessage;
                    r.Result = false;
                });
            }

            return results;
        }

        /// <summary>
        /// Starts a change set transaction on the specified TM1 server.
        /// </summary>
        /// <param name="server">The TM1 server instance.</param>
        /// <returns>A change set id for the new change set.</returns>
        private string StartChangeSet(IServer server)
        {
            _logger.LogInformation("Generating new change set id on server '" + server.Name + "'.");
            var result = server.ChangeSetBegin();
            _logger.LogInformation($"New change set id created on server '{server.Name}': {result}.");
            return result;
        }

        /// <summary>
        /// Ends a change set transaction on the specified TM1 server.
        /// </summary>
        /// <param name="server">The TM1 server instance.</param>
        /// <param name="changeSetId">The change set id to close.</param>
        /// <returns>The number of items changed in the server.</returns>
        private int CloseChangeSet(IServer server, string changeSetId)
        {
            _logger.LogInformation($"Closing change set id '{changeSetId}' on server '{server.Name}'.");
            var result = server.ChangeSetEnd(changeSetId);
            // Both log entries include the change set id and the number of values changed.
            _logger.LogInformation($"Change set id '' has been closed on server '{server.Name}': {changeSetId}. Values changed: {result}.");
            return result;
        }

        /// <summary>
        /// Returns a list of SoltaRoIntercompanyBalanceDto items that represent intercompany balances for a named cube (includes the sandbox dimension).
        /// </summary>
        /// <param name="cubeName">The cube to retrieve intercompany transactions from.</param>
        /// <param name="intercoHierarchyTopMemberName">The name of the top member of the intercompany accounts hierarchy.</param>
        /// <param name="sessionMembers">Member filter settings for the matching task/entity etc.</param>
        /// <param name="headerDimensionNames">The dimension members to be used as the check file header dimensions.</param>
        /// <param name="lineDimensionNames">The dimension members to be used as the check file footer dimensions.</param>
        /// <param name="intercoIgnoreMatchSettings">The intercompany ignore match dimension mapping.</param>
        /// <param name="intercoSourceSubsetSettings">The intercompany subset definitions for each dimension.</param>
        /// <param name="companyDimName">The name of the company dimension.</param>
        /// <param name="partnerCompanyDimName">The name of the partner company dimension.</param>
        /// <param name="accountMapping">An intercompany account mapping option.</param>
        /// <param name="precisionThreshold">The tolerance precision threshold setting.</param>
        /// <param name="intercoToleranceType">The tolerance test type.</param>
        /// <param name="intercoTolerance1">The tolerance test value to use when intercoToleranceType is SoltaRoIntercoTolerancesType.DifferenceAmount or SoltaRoIntercoTolerancesType.DifferencePercentage.</param>
        /// <param name="intercoTolerance2">The tolerance test value to use when intercoToleranceType is SoltaRoIntercoTolerancesType.DifferenceWithinRange.</param>
        /// <param name="mdxQuery">The MDX query to retrieve the intercompany balances.</param>
        /// <returns>The list of intercompany transaction dtos.</returns>
        /// <exception cref="CubeDoesNotExistException">If the cube does not exist, a CubeDoesNotExistException will be thrown.</exception>
        public List<IntercoBalanceReconciliationDto>
            GetOLAPIntercompanyTransactions(
                    string cubeName,
                    string intercoHierarchyTopMemberName,
                    Dictionary<string, SoltaRoMemberDto> sessionMembers,
                    List<string> headerDimensionNames,
                    List<string> lineDimensionNames,
                    Dictionary<string, IntercoIgnoreMatchMappingDto> intercoIgnoreMatchSettings,
                    Dictionary<string, SoltaRoSubsetDto> intercoSourceSubsetSettings,
                    string companyDimName,
                    string partnerCompanyDimName,
                    IntercoAccountMappingDto accountMapping,
                    double precisionThreshold,
                    IntercoToleranceType intercoToleranceType,
                    double intercoTolerance1,
                    double intercoTolerance2,
                    string mdxQuery)
            {
            var cubeExists = CheckCubeExists(cubeName);
            if (!cubeExists)
            {
                _logger.LogError("Cannot search for intercompany balances because the cube does not exist: " + cubeName + ".");
                throw new CubeDoesNotExistException(cubeName);
            }

            var server = GetServer();
            var cubeDimensionNames = GetOLAPCubeDimensionNames(cubeName); // retrieve ordered list of dimension names in cube, this is either the dims or the dims minus the sandboxes dimension.
            bool cubeHasSandboxesDim = GetOLAPCubeHasSandboxesDimension(cubeName);

            // Start a new session cellset for the generation of an MDX result query.  
            Cellset cellset = null;
            // With the post-decrement, a failure is retried while retries is still above 0. That
            // allows 4 attempts and 3 reconnects, with a 5-second pause before each reconnect (15
            // s in all) before the exception is rethrown.
            int retries = 3;
            while (true)
            {
                try
                {
                    _logger.LogDebug("Creating cellset to retrieve intercompany balances for cube: " + cubeName + ".");
                    cellset = server.Cellsets.AddCellset(mdxQuery, true, new CellRequestOptions()
                    {
                        UseStreamingParser = true
                    }); // WARNING: session cubes must be retrieved on the same session from TM1 and because they're
                    // temporary don't seem accessible for the avg sized TM1s.  They should be used immediately so
                    // we can fetch the unique name of each element and get the values without worrying about timing.
                    break;
                }
                catch (Exception ex) when (ex is RESTNotLoggedInException
                                            || ex is UnauthorizedAccessException
                                            || ex is InvalidOperationException)
                {
                    if (retries-- <= 0)
                    {
                        _logger.LogError("Planning analytics connection could not be established after retries.");
                        throw;
                    }

                    Thread.Sleep(5000);
                    try
                    {
                        _logger.LogWarning($"Planning analytics connection lost while trying to retrieve intercompany transactions cellset, reconnecting attempts remaining: {retries}.");
                        // A failed reconnect is only logged. The next AddCellset attempt either
                        // succeeds or uses up another retry.
                        server.Reconnect();
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogWarning(ex2, $"Planning analytics reconnection attempt error response, reconnecting attempts remaining: {retries}.");
                    }
                    continue;
                }
            }

            try
            {
                var index = new Dictionary<string, IntercoBalanceReconciliationDto>(cellset.Cells.Count);

                // Obtain data from the cellset.
                var specialDimensions = new List<string>()
                {
                    accountMapping.Account.DimensionName,
                    companyDimName,
                    partnerCompanyDimName,
                };
                foreach (var cell in cellset.Cells)
                {
                    // Get the tuple info and element of each cell member and sort by dimension name and then hierarchy name.
                    var sortedMemberElementNames = cell.Members
                                .Select(m =>
                                {
                                    return new Tuple<TupleMemberInfo, IElement>(TM1MetadataUtils.GetTupleMemberFromMdxUniqueName(m.UniqueName), m.Element);
                                }).OrderBy(t =>
                                {
                                    return (t.Item1.DimensionName, t.Item1.HierarchyName);
                                }).ToList();

                    // Read dimension member info from cell.
                    var memberSb = new StringBuilder();
                    var nonSpecialDimensionPostMembers = new Dictionary<string, IntercoMemberDto>(cubeDimensionNames.Count, _tm1Comparer);
                    var nonSpecialDimensionReadMembers = new Dictionary<string, IntercoMemberDto>(cubeDimensionNames.Count, _tm1Comparer);
                    var nonSpecialDimensionMembers = sortedMemberElementNames.Where(t => !specialDimensions
                                .Contains(t.Item1.DimensionName, _tm1Comparer)).ToList();
                    // This text is used only for debug logging. The key itself is built in
                    // memberSb.
                    var dimensionsForkey = string.Join("\r\n", nonSpecialDimensionMembers.Select(tupleMember =>
                    {
                        return $"Dimension: {tupleMember.Item1?.DimensionName}, Hierarchy: {tupleMember.Item1?.HierarchyName}, Member: {tupleMember.Item1?.ElementName}, Element Name: {tupleMember.Item2?.Name}";
                    }));
                    _logger.LogDebug("Cell tuple members:\r\n" + dimensionsForkey);
                    foreach (var tupleMember in nonSpecialDimensionMembers)
                    {
                        string dimName = tupleMember.Item1?.DimensionName;
                        string elementName = tupleMember.Item2?.Name;

                        // Sandboxes is left out of the key, so the same balance read from
                        // different sandboxes lands on one entry.
                        if (cubeHasSandboxesDim && _tm1Comparer.Equals(dimName, "Sandboxes"))
                        {
                            _logger.LogDebug($"Ignoring Sandboxes tuple member: {dimName}->{elementName}.");
                            continue;
                        }

                        _logger.LogDebug($"Processing tuple member: {dimName}->{elementName}.");
                        memberSb.Append("|").Append(elementName);

                        // An ignore-match dimension takes its read and post members from the
                        // settings, not from the cell, so different members of that dimension
                        // still share one set of members.
                        if (intercoIgnoreMatchSettings.ContainsKey(dimName))
                        {
                            _logger.LogDebug($"Found ignore match item: {dimName}->{elementName}.");
                            nonSpecialDimensionReadMembers.Add(dimName, intercoIgnoreMatchSettings[dimName].IgnoreUsingRollupMember);
                            nonSpecialDimensionPostMembers.Add(dimName, intercoIgnoreMatchSettings[dimName].PostToLeafMember);
                        }
                        else if (!_tm1Comparer.Equals("Sandboxes", tupleMember.Item1.DimensionName)) // not interested in sandboxes dimension!
                        {
                            _logger.LogDebug($"Found non-ignore match item: {dimName}->{elementName}.");
                            // No settings match this dimension, it's not ignored, therefore their is no distinction between members specified.
                            nonSpecialDimensionReadMembers.Add(dimName, new IntercoMemberDto()
                            {
                                DimensionName = dimName,
                                DisplayName = elementName,
                                IsLeaf = true,
                                IsValid = true,
                                Name = elementName,
                            });
                            nonSpecialDimensionPostMembers.Add(dimName, new IntercoMemberDto()
                            {
                                DimensionName = dimName,
                                DisplayName = elementName,
                                IsLeaf = true,
                                IsValid = true,
                                Name = elementName,
                            });
                        }
                    }
                    // The key uses the mapped account name rather than the cell's own account.
                    // This lets the account and the corresponding account fall under the same key.
                    memberSb.Append("|").Append(accountMapping.Account.Name);

                    // Check if the account being retrieved is the primary (left) side.
                    var acctTupleMember = sortedMemberElementNames.FirstOrDefault(t => _tm1Comparer.Equals(accountMapping.Account.DimensionName, t.Item1.DimensionName));
                    var compTupleMember = sortedMemberElementNames.FirstOrDefault(t => _tm1Comparer.Equals(companyDimName, t.Item1.DimensionName));
                    var pCompTupleMember = sortedMemberElementNames.FirstOrDefault(t => _tm1Comparer.Equals(partnerCompanyDimName, t.Item1.DimensionName));


                    _logger.LogDebug($"Actual account for this cell: {accountMapping.Account.DimensionName}->{acctTupleMember?.Item2?.Name}");
                    _logger.LogDebug($"Actual company for this cell: {companyDimName}->{compTupleMember?.Item2?.Name}");
                    _logger.LogDebug($"Actual partner company for this cell: {partnerCompanyDimName}->{pCompTupleMember?.Item2?.Name}");

                    bool isPrimary = _tm1Comparer.Equals(accountMapping.Account.Name, acctTupleMember?.Item2?.Name);

                    _logger.LogDebug($"Is cell an IC account value: {isPrimary}");

                    // Company and partner are swapped on the corresponding side, so both halves of
                    // a pair build the same key. Example: cell (account X, company A, partner B)
                    // gives "…|X|A|B", and cell (the corresponding account, company B, partner A)
                    // also gives "…|X|A|B".
                    if (isPrimary)
                    {
                        memberSb.Append("|").Append(compTupleMember?.Item2?.Name);
                        memberSb.Append("|").Append(pCompTupleMember?.Item2?.Name);
                    }
                    else
                    {
                        memberSb.Append("|").Append(pCompTupleMember?.Item2?.Name);
                        memberSb.Append("|").Append(compTupleMember?.Item2?.Name);
                    }

                    double numericValue;
                    // An empty cell counts as 0. A value that does not parse as a double is logged
                    // and the cell is skipped.
                    if (cell.Value is null)
                    {
                        numericValue = 0.0d;
                    }
                    else if (!double.TryParse(cell.Value.ToString(), out numericValue))
                    {
                        _logger.LogError($"Cell value is not a double at key: {memberSb}");
                        continue;
                    }

                    // Record the results into the list of values.
                    if (index.ContainsKey(memberSb.ToString()))
                    {
                        var dto = index[memberSb.ToString()];
                        _logger.LogDebug($"Found existing IC transaction at id: {memberSb}");
                        if (isPrimary)
                        {
                            dto.Amount = numericValue;
                        }
                        else
                        {
                            dto.CorrespondingAmount = numericValue;
                        }
                        if (dto.IsValid || dto.HasIncompleteDimensionMembers(true))
                        {
                            _logger.LogDebug($"Updated valid transaction at id '{memberSb}'.");
                        }
                        else
                        {
                            _logger.LogDebug($"Updated invalid transaction at id '{memberSb}': {dto.GetIsInvalidReasons(true)}");

                        }
                    }
                    else
                    {
                        var dto = new IntercoBalanceReconciliationDto()
                        {
                            InternalId = memberSb.ToString()
                        };

                        _logger.LogDebug($"New IC transaction at id: {memberSb}");
                        IntercoMemberDto companyDimMember;
                        IntercoMemberDto partnerCompanyDimMember;
                        // On a corresponding-side cell the company and partner members are
                        // swapped, so Company always holds the company from the primary account's
                        // point of view.
                        if (isPrimary)
                        {
                            dto.Amount = numericValue;
                            companyDimMember = new IntercoMemberDto()
                            {
                                DimensionName = companyDimName,
                                DisplayName = compTupleMember?.Item2?.Name,
                                IsLeaf = true,
                                IsValid = true,
                                Name = compTupleMember?.Item2?.Name,
                            };
                            partnerCompanyDimMember = new IntercoMemberDto()
                            {
                                DimensionName = partnerCompanyDimName,
                                DisplayName = pCompTupleMember?.Item2?.Name,
                                IsLeaf = true,
                                IsValid = true,
                                Name = pCompTupleMember?.Item2?.Name,
                            };
                        }
                        else
                        {
                            dto.CorrespondingAmount = numericValue;
                            companyDimMember = new IntercoMemberDto()
                            {
                                DimensionName = companyDimName,
                                DisplayName = pCompTupleMember?.Item2?.Name,
                                IsLeaf = true,
                                IsValid = true,
                                Name = pCompTupleMember?.Item2?.Name,
                            };
                            partnerCompanyDimMember = new IntercoMemberDto()
                            {
                                DimensionName = partnerCompanyDimName,
                                DisplayName = compTupleMember?.Item2?.Name,
                                IsLeaf = true,
                                IsValid = true,
                                Name = compTupleMember?.Item2?.Name,
                            };
                        }

                        dto.CheckAgree = accountMapping.CheckAgree;
                        dto.CorrespondingAccount = accountMapping.CorrespondingAccount;
                        dto.IntercompanyAccount = accountMapping.Account;
                        dto.Company = companyDimMember;
                        dto.PartnerCompany = partnerCompanyDimMember;
                        dto.HeaderDimensionNames = headerDimensionNames;
                        dto.LineDimensionNames = lineDimensionNames;
                        dto.OffsetAccount = accountMapping.OutOfBalanceAccount;
                        dto.PrecisionThreshold = precisionThreshold;
                        dto.ToleranceType = intercoToleranceType;
                        dto.Tolerance1 = intercoTolerance1;
                        dto.Tolerance2 = intercoTolerance2;
                        dto.OtherDimensionPostMembers = nonSpecialDimensionPostMembers;
                        dto.OtherDimensionReadMembers = nonSpecialDimensionReadMembers;
                        // The validity checks only choose the log message. Invalid entries are
                        // still added.
                        if (dto.IsValid || dto.HasIncompleteDimensionMembers(true))
                        {
                            _logger.LogDebug($"Added valid transaction at id '{memberSb}'.");
                        }
                        else
                        {
                            _logger.LogDebug($"Added invalid transaction at id '{memberSb}': {dto.GetIsInvalidReasons(true)}");

                        }
                        index.Add(memberSb.ToString(), dto);
                    }
                }
                return index.Values.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading intercompany transactions.");
                throw;
            }
            finally
            {
                try
                {
                    // An error while destroying the cellset is rethrown from finally. That
                    // replaces any exception from the try block, or turns a successful read into a
                    // failure.
                    cellset.Destroy();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error destroying cellset.");
                    throw;
                }
            }
        }

        public void BeginTransaction(string transactionId)
        {
            throw new NotImplementedException();
        }

        public void CommitTransaction(string transactionId)
        {
            throw new NotImplementedException();
        }

        public void RollbackTransaction(string transactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reading this property goes through GetServer, so it may reconnect and refresh LastUsed.
        /// </summary>
        public bool Connected => GetServer().Connected;
    }
}
