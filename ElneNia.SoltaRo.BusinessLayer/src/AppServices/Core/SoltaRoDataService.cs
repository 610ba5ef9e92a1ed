/*
 * Connects stored configuration with two servers: an OLAP server reached through a stored
 * impersonating connection, and a relational journals database reached through a stored SQL
 * connection. GetPAConnection and GetSqlConnection find a connection by a fixed friendly name, or
 * create and store one, so later calls get the same stored entry. Cube listings join saved cube
 * settings with the cube names the OLAP server reports. They run under a lock that the
 * connection-change handler also takes. Saving a cube first writes it to the configuration
 * repository and then mirrors its rows into the journals database through the relational metadata
 * wrapper.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using System.ComponentModel;
using CultureInfo = System.Globalization.CultureInfo;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.Toolkit.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS.SqlServer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using DateTime = System.DateTime;
using Task = System.Threading.Tasks.Task;
using System.IO.Compression;
using ElneNia.SoltaRo.Plugin.TM1;
using System.ComponentModel.DataAnnotations;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

/// <summary>
/// Manages the connection to the datasource. This is responsible for all CRUD operations against metadata and data.  This module is the core of where all the underlying datasource operations are handled.
/// </summary>
public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
{
    private bool _disposed;

    private readonly ICustomerEventService _customerEventService;
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
    private readonly IDatasourceRepositoryService _datasourceRepositoryService;
    private readonly IDatabaseRepositoryService _databaseRepositoryService;
    private readonly IRelationalServerService _relationalServerService;
    private readonly IRelationalMetadataWrapper _sqlMetadataWrapper;
    private readonly IUserSession _userSession;
    private readonly IOLAPServerService _tm1ServerService;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// The lock is per instance, so it only serialises work within one service object; separate
    /// instances each hold their own.
    /// </summary>
    private readonly object _lock = new();
    private readonly CaseAndSpaceInsensitiveComparer _comparer = new();

    /// <summary>
    /// The constructor subscribes to the repository's OnConnectionsChanged and, when one is
    /// supplied, the customer event service's OnInvokeEvent; those services then hold a reference
    /// to this instance through the handlers.
    /// </summary>
    public SoltaRoDataService(IDatasourceRepositoryService datasourceRepositoryService, IDatabaseRepositoryService databaseRepositoryService,
        IAuthenticationRepositoryService authenticationRepositoryService, ICWHarLoggingFactory harLoggingFactory,
        IRelationalServerService relationalServerService, IRelationalMetadataWrapper relationalMetadataWrapper, IOLAPServerService olapServerService,
        IUserSession userSession,
        ICustomerEventService? customerEventService = null, ILogger<IDatasourceRepositoryService>? logger = null)
    {
        _datasourceRepositoryService = datasourceRepositoryService;
        _databaseRepositoryService = databaseRepositoryService;
        _authenticationRepositoryService = authenticationRepositoryService;
        _relationalServerService = relationalServerService;
        _sqlMetadataWrapper = relationalMetadataWrapper;
        _userSession = userSession;
        _tm1ServerService = olapServerService;

        // The null-forgiving operator only silences the compiler; the field can still be null,
        // which is why the next line checks it before subscribing.
        _customerEventService = customerEventService!;
        if (_customerEventService != null)
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;

        _datasourceRepositoryService.OnConnectionsChanged += OnConnectionsChange;

        _harLoggingFactory = harLoggingFactory;
        _logger = logger.GetLoggerOrDefault<IDatasourceRepositoryService>();
        _logger.LogConstruction(this);
    }

    public event Action? OnConnectionsChanged;

    private void OnConnectionsChange()
    {
        // This takes the same lock as `GetSoltaRoCubes`, so a cube listing never runs against
        // a connection that is being torn down.
        lock (_lock)
        {
            _logger.LogDebug("Connections changed. Clearing all cached connections and data.");
            // Both calls are needed because server connections are kept per user: the first
            // removes the one opened without impersonation, the second the one for the current
            // session user (null again when there is no session).
            ClosePAConnection();
            ClosePAConnection(_userSession?.UserName);
        }
    }

    /// <summary>
    /// The lookup compares FriendlyName to PAConnectionId with ordinal, case-sensitive string
    /// equality. When nothing matches, a new enabled entry with a fresh GUID id is stored, so this
    /// method never returns null and the next call finds the stored entry.
    /// </summary>
    public TM1StoredImpersonatingConnection GetPAConnection()
    {
        TM1StoredImpersonatingConnection? result = null;

        // The HasConnections check skips the GetConnections query when no connection of this type
        // is stored; result then stays null and a new entry is created below.
        if (_datasourceRepositoryService.HasConnections<TM1StoredImpersonatingConnection>())
            result = _datasourceRepositoryService.GetConnections<TM1StoredImpersonatingConnection>(true)
                .FirstOrDefault(x => PAConnectionId == x.FriendlyName);

        if (result == null)
        {
            result = new TM1StoredImpersonatingConnection
            {
                Id = Guid.NewGuid().ToString(),
                FriendlyName = PAConnectionId,
                System = PAConnectionId,
                Enabled = true
            };
            _datasourceRepositoryService.AddConnection(result);
        }

        return result;
    }

    /// <summary>
    /// Works like GetPAConnection, matching on SqlServerService.SqlConnectionId. A created entry
    /// points at a database named SoltaRo on localhost with Windows authentication and encryption
    /// that accepts the server certificate.
    /// </summary>
    public SqlNativeStoredConnection GetSqlConnection()
    {
        SqlNativeStoredConnection? result = null;

        if (_datasourceRepositoryService.HasConnections<SqlNativeStoredConnection>())
            result = _datasourceRepositoryService.GetConnections<SqlNativeStoredConnection>(true)
                .FirstOrDefault(x => SqlServerService.SqlConnectionId == x.FriendlyName);

        if (result == null)
        {
            result = new SqlNativeStoredConnection
            {
                Id = Guid.NewGuid().ToString(),
                FriendlyName = SqlServerService.SqlConnectionId,
                ConnectionString = "Server=localhost;Database=SoltaRo;Trusted_Connection=True;Encrypt=True;TrustServerCertificate=True",
                Enabled = true
            };
            _datasourceRepositoryService.AddConnection(result);
        }

        return result;
    }

    /// <summary>
    /// Any failure, including one while looking up or creating the connection, is logged and
    /// swallowed, so callers cannot tell whether the connection was removed.
    /// </summary>
    public void ClosePAConnection(string? impersonateAsUser = null)
    {
        try
        {
            var connection = GetPAConnection();

            if (connection != null)
            {
                // Callers name the app user; its connection is kept under the server user it is mapped to.
                var serverUser = impersonateAsUser == null ? null : _authenticationRepositoryService.GetPermissionSets()
                    .FirstOrDefault(x => x.Name == impersonateAsUser)?.MappedPAUserId ?? impersonateAsUser;
                _tm1ServerService.RemoveServerConnection(connection, serverUser);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error closing PA connection.");
        }
    }

    /// <summary>
    /// The OLAP connection is checked before the SQL one; if the first check throws, the second
    /// does not run.
    /// </summary>
    public void ValidateConnections(string? impersonateAsUser = null)
    {
        ValidatePAConnection(impersonateAsUser);
        ValidateSqlConnection();
    }

    /// <summary>
    /// Any exception counts as invalid, and the check runs with no impersonated user rather than
    /// the session user.
    /// </summary>
    public bool IsPAConnectionValid()
    {
        try
        {
            ValidatePAConnection(null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool IsSqlConnectionValid()
    {
        try
        {
            ValidateSqlConnection();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string GetActiveUserId()
    {
        return _userSession.UserName;
    }

    public List<string> GetAllSoltaRoUserNames()
    {
        return _authenticationRepositoryService.GetAccounts()
            .Select(account => account.UserName)
            .ToList();
    }

    /// <summary>
    /// DisplayName repeats the account's user name, and the OLAP and relational names are the
    /// account's mapped server user ids.
    /// </summary>
    public List<SoltaRoUserDto> GetAllSoltaRoUsers()
    {
        return _authenticationRepositoryService.GetAccounts()
            .Select(user => new SoltaRoUserDto
            {
                SoltaRoUserName = user.UserName,
                DisplayName = user.UserName,
                IsActive = user.Enabled,
                IsSoltaRoAdministrator = user.IsAdmin,
                OLAPUserName = user.MappedPAUserId,
                RelationalUserName = user.MappedSqlUserId
            })
            .ToList();
    }

    /// <summary>
    /// Roles are looked up by the session user name. A user with no entry gets an empty
    /// UserAppRoles instead of null, so callers can read it without a null check.
    /// </summary>
    public async Task<UserAppRoles> GetCubeAppRoles(string cubeName)
    {
        var user = _userSession.UserName;
        var cube = await GetSoltaRoCube(cubeName);

        return cube.GetMetadata<UserRolesMetadata>().AppRoles.TryGetValue(user, out var roles)
            ? roles
            : new UserAppRoles();
    }

    public List<string> GetAllOLAPCubeNames(bool includeControlObjects = false)
    {
        var server = GetDefaultServer();
        _logger.LogDebug("Retrieving all OlAPServer cubes from server.");
        // The argument is passed through to decide whether control objects are included.
        return server.GetAllOLAPServerCubeNames(includeControlObjects);
    }

    public List<string> GetAllOLAPDimensionNames(bool includeControlObjects = false)
    {
        return GetDefaultServer().GetAllOLAPServerDimensionNames(includeControlObjects);
    }

    public List<string> GetOLAPCubeDimensionNames(string cubeName)
    {
        return GetDefaultServer().GetOLAPCubeDimensionNames(cubeName);
    }

    /// <summary>
    /// Each definition is reduced to its name and type; nothing else from the server definition
    /// reaches the DTO.
    /// </summary>
    public List<SoltaRoMemberAttributeDto> GetOLAPDimensionAttributes(string dimensionName)
    {
        return GetDefaultServer().GetOLAPMemberAttributeDefinitions(dimensionName, true)
            .Select(attribute => new SoltaRoMemberAttributeDto
            {
                Name = attribute.Name,
                AttributeType = attribute.AttributeType
            })
            .ToList();
    }

    /// <summary>
    /// The type is mapped before anything is sent, so an unmapped AttributeType throws and no
    /// action reaches the server. A single Add action is sent, with the dimension as the parent
    /// object.
    /// </summary>
    public void AddOLAPDimensionAttribute(string dimensionName, SoltaRoMemberAttributeDto attribute)
    {
        var server = GetDefaultServer();

        var objectType = attribute.AttributeType switch
        {
            MemberAttributeType.Alias => OLAPServerObjectType.MemberAttributeAlias,
            MemberAttributeType.Numeric => OLAPServerObjectType.MemberAttributeNumeric,
            MemberAttributeType.String => OLAPServerObjectType.MemberAttributeText,
            _ => throw new ArgumentOutOfRangeException()
        };

        server.ExecuteMetadataActionsOnOLAPServer(new List<OLAPServerMetadataAction>
        {
            new OLAPServerMetadataAction
            {
                ActionType = OLAPServerActionType.Add,
                ParentObjectName = dimensionName,
                ObjectName = attribute.Name,
                ObjectType = objectType
            }
        });
    }

    /// <summary>
    /// The server call runs synchronously before the returned task completes. Privacy of the subset
    /// only chooses between the private and public object types.
    /// </summary>
    public async Task AddOLAPDimensionSubset(string dimensionName, SoltaRoSubsetDto subset)
    {
        GetDefaultServer().ExecuteMetadataActionsOnOLAPServer(new List<OLAPServerMetadataAction>
        {
            new OLAPServerMetadataAction
            {
                ActionType = OLAPServerActionType.Add,
                ParentObjectName = dimensionName,
                ObjectName = subset.Name,
                ObjectType = subset.IsPrivate ? OLAPServerObjectType.SubsetPrivate : OLAPServerObjectType.SubsetPublic
            }
        });
    }

    /// <summary>
    /// Server cube names are fetched without control objects. A CubeModel is then built from each
    /// saved cube, disabled cubes are dropped when enabledOnly is set, and only cubes the server
    /// reports are kept. For example, with saved "Sales" (enabled) and "Old" (disabled) and server
    /// cube "SALES", the result is {Sales} either way: "Old" is filtered out or not found. The lock
    /// is held during the server call, so a connection change waits until the listing finishes.
    /// </summary>
    public Dictionary<string, CubeModel> GetSoltaRoCubes(bool enabledOnly = false)
    {
        lock (_lock)
        {
            var allOlapCubes = GetAllOLAPCubeNames(false);
            var cubes = _databaseRepositoryService.GetCubes()
                .Select(x => new CubeModel(x))
                .Where(x => !enabledOnly || x.IsEnabled)
                .ToList();

            foreach (var cube in cubes)
            {
                UpdateCubeVisibility(cube, allOlapCubes);
            }

            // ToDictionary uses the default ordinal comparer and throws on duplicate keys, so two
            // saved cubes with the same exact name make the whole listing fail. "Sales" and
            // "SALES" are kept as separate keys.
            return cubes
                .Where(cube => cube.UserCanRead)
                .ToDictionary(cube => cube.Name, cube => cube);
        }
    }

    /// <summary>
    /// Names are matched with `_comparer`, ignoring case and spacing. For example, a configured
    /// "Sales" stays visible when the server reports "SALES".
    /// </summary>
    private void UpdateCubeVisibility(CubeModel cube, List<string> allOlapCubes)
    {
        cube.UserCanRead = allOlapCubes.Contains(cube.Name, _comparer);
    }

    public async Task<CubeModel> GetSoltaRoCube(string cubeName)
    {
        return await GetCubeModel(cubeName);
    }

    /// <summary>
    /// The configuration save comes first. If a later journals step throws, the repository already
    /// holds the new cube while the journals rows are only partly written.
    /// </summary>
    public async Task PutSoltaRoCube(CubeModel cube)
    {
        _databaseRepositoryService.SetCube(cube.ToSaveModel());
        // The journals database keeps the rows that its entries and batches join to: the cube and
        // its dimensions, suffixes, groups and consolidation nodes.
        _sqlMetadataWrapper.PutSoltaRoCube(cube);
        // All suffixes go in one batch, with one Add action per suffix, keyed by suffix and cube
        // name.
        _sqlMetadataWrapper.ExecuteMetadataActionsOnRDBServer(cube.JESuffixes.Select(suffix =>
            new RelationalServerMetadataAction(suffix.Name, cube.Name, RelationalServerObjectType.JournalsSuffix, RelationalServerActionType.Add)).ToList());
        foreach (var group in cube.Groups)
            _sqlMetadataWrapper.UpdateOrAddEntryGroup(cube.Name, group.Name);
        // Only consolidation nodes the journals database does not already have are written, each
        // with a null parent; existing nodes keep their stored values.
        foreach (var node in cube.ElimsHierarchies.Where(node => !_sqlMetadataWrapper.CheckIntercoConsolidationNodeExists(cube.Name, node.Name)))
            _sqlMetadataWrapper.UpdateIntercoConsolidationNode(cube.Name, null, node.Name, node.DisplayName);
    }

    /// <summary>
    /// Only the configuration entry is removed, by cube Id; the journals rows written by
    /// PutSoltaRoCube are not touched here.
    /// </summary>
    public async Task DeleteSoltaRoCube(CubeModel cube)
    {
        _databaseRepositoryService.DeleteCube(cube.Id);
    }

    /// <summary>
    /// Names come back in the order of the cube model's Groups collection.
    /// </summary>
    public async Task<List<string>> GetSoltaRoCubeGroupNames(string cubeName)
    {
        var cube = await GetCubeModel(cubeName);
        return cube.Groups.Select(x => x.Name).ToList();
    }

    /// <summary>
    /// ToList returns a new list holding the model's dimension objects, so adding or removing items
    /// does not change the cube. Edits to a DimensionModel are still shared with the model.
    /// </summary>
    public async Task<List<DimensionModel>> GetCubeDimensionSettings(string cubeName, SoltaRoSortType sortOption = default)
    {
        var cube = await GetCubeModel(cubeName);
        return cube.Dimensions.ToList();
    }
}
