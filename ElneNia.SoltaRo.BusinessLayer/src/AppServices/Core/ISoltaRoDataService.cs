using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Data;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

/// <summary>
/// Facade over the planning cube and relational stores for the active session; most members act on
/// one cube by name.
/// </summary>
public interface ISoltaRoDataService
{
    /// <summary>
    /// Raised when stored connections change; subscribers should refetch through GetPAConnection
    /// and GetSqlConnection.
    /// </summary>
    event Action OnConnectionsChanged;
    //
    // Biz Rule:  stored connection info for Planning analytics
    //
    TM1StoredImpersonatingConnection GetPAConnection();
    //
    // Biz Rule:  stored connection info for sql
    //
    SqlNativeStoredConnection GetSqlConnection();
    //
    // Biz Rule:  close active connection.
    //
    void ClosePAConnection(string impersonateAsUser = null);
    /// <summary>
    /// Checks both stores, optionally as an impersonated user; read the result through
    /// IsPAConnectionValid and IsSqlConnectionValid.
    /// </summary>
    void ValidateConnections(string impersonateAsUser = null);
    bool IsPAConnectionValid();
    bool IsSqlConnectionValid();
    //
    // Biz Rule:  active user devoid of domain.
    //
    string GetActiveUserId();
    //
    // Biz Rule:  active user roles.
    //
    Task<UserAppRoles> GetCubeAppRoles(string cubeName);
    /// <summary>
    /// Names only; use GetAllSoltaRoUsers when the full records are needed.
    /// </summary>
    List<string> GetAllSoltaRoUserNames();
    /// <summary>
    /// Gets the soltaro users.
    /// </summary>
    /// <returns>SoltaRoUserDto collection</returns>
    /// <exception cref="System.Exception">Error retrieving soltaro users.</exception>
    List<SoltaRoUserDto> GetAllSoltaRoUsers();
    //
    // Biz Rule:  available cubes.
    //
    List<string> GetAllOLAPCubeNames(bool includeControlObjects = false);
    //
    // Biz Rule:  available dimensions.
    //
    List<string> GetAllOLAPDimensionNames(bool includeControlObjects = false);
    //
    // Biz Rule:  all dimension names contained in a cube.
    //
    List<string> GetOLAPCubeDimensionNames(string cubeName);
    //
    // Biz Rule:  all cube object attributes.
    //
    List<SoltaRoMemberAttributeDto> GetOLAPDimensionAttributes(string dimensionName);
    //
    // Biz Rule:  Adds a new dimension attribute.
    //
    void AddOLAPDimensionAttribute(string dimensionName, SoltaRoMemberAttributeDto attribute);
    //
    // Biz Rule:  available dimension subsets from server.
    //
    Task<List<SoltaRoSubsetDto>> GetOLAPDimensionSubsets(string dimensionName, bool excludePrivate = true);
    //
    // Biz Rule:  Add server dimension subset.
    //
    Task AddOLAPDimensionSubset(string dimensionName, SoltaRoSubsetDto subset);
    //
    // Biz Rule:  cubes available to cp install, mapped to cp settings model
    //
    Dictionary<string, CubeModel> GetSoltaRoCubes(bool enabledOnly = false);
    //
    // Biz Rule:  get cube cp settings model, convert/cache if need be
    //
    Task<CubeModel> GetSoltaRoCube(string cubeName);
    //
    // Biz Rule:  put cube cp settings model
    //
    Task PutSoltaRoCube(CubeModel cube);
    //
    // Biz Rule:  delete cube cp settings model
    //
    Task DeleteSoltaRoCube(CubeModel cube);
    //
    // Biz Rule: get assigned groups for a cube
    //
    Task<List<string>> GetSoltaRoCubeGroupNames(string cubeName);
    //
    // Biz Rule:  get dimensions for a cube, and hierarchy for each
    //
    Task<List<DimensionModel>> GetCubeDimensionSettings(string cubeName, SoltaRoSortType sortOption = SoltaRoSortType.SoltaRoOrder);
    //
    // Biz Rule:  retrieve a cell value and/or comment based on coords in set.
    //
    Task<List<SoltaRoCubeCellValueDto>> GetCubeValues(string cubeName, List<SoltaRoCubeCellQueryDto> requests);
    //
    // Biz Rule:  extract dimensional members in a cube and dimension.  Used for filter creation.
    //
    Task<List<SoltaRoFilterMemberDto>> GetCubeDimensionMembersForFilters(string cubeName, string dimensionName);
    //
    // Biz Rule:  get JournalEntry properties for display members.
    //
    Task<List<SoltaRoMemberDto>> GetCubeDimensionMembersForJournals(string cubeName, string dimensionName);
    /// <summary>
    /// General member query; the filter, sort and attribute options travel in the request object.
    /// </summary>
    Task<List<SoltaRoMemberDto>> GetCubeDimensionMembers(string cubeName, string dimensionName, SoltaRoMemberSetQueryDto requests);
    //
    // Biz Rule:  validate and complete missing members.
    //
    Task<List<SoltaRoValidateMemberResultDto>> ValidateCubeDimensionMembers(string cubeName, SoltaRoValidateMembersQueryDto requests);
    /// <summary>
    /// Descriptors are the lighter list form; GetJournals returns full entries with their prepare
    /// options.
    /// </summary>
    Task<List<JournalEntryDescriptorDto>> GetJournalDescriptors(string cubeName, List<IJournalEntryFilter> filters, JournalEntrySortOption sort);
    Task<List<JournalEntryDto>> GetJournals(string cubeName, List<IJournalEntryFilter> filters, JournalEntrySortOption sort, JournalEntryPrepareOptions options);
    //
    // Biz Rule:  get journal entry by a number
    //
    Task<JournalEntryDto> GetEntry(string cubeName, string entryNumber);
    //
    // Biz Rule:  get the auto entry number for a combo of cube and dimension members
    //
    Task<string> GetAutoEntryNumber(string cubeName, List<SessionElement> sessionElements, bool prefixOnly = false);
    //
    // Biz Rule:  get a new journal entry based on cube+entrynumber/providing element info and filters
    //
    Task<JournalEntryDto> GetNewEntry(string cubeName, List<SessionElement> sessionElements, bool interco = false);
    //
    // Biz Rule:  save journal entry
    //
    Task<JournalEntryDto> SaveEntry(string cubeName, JournalEntryDto newEntry);
    //
    // Biz Rule:  update journal entries from a grid
    //
    Task<List<JournalEntryUpdateResultDto>> UpdateEntries(string cubeName, JournalEntriesUpdateRequestDto updateRequest);
    /// <summary>
    /// Reloads an existing entry against the given session elements so it can be edited in the
    /// current context.
    /// </summary>
    Task<JournalEntryDto> MakeCurrentExistingEntry(string cubeName, string entryNumber, List<SessionElement> sessionElements);
    //
    // Biz Rule:  prepare a new reverse entry from an existing entry number
    //
    Task<JournalEntryDto> ReverseExistingEntry(string cubeName, string entryNumber, List<SessionElement> sessionElements);
    //
    // Biz Rule:  extract intercompany transactions
    //
    Task<List<IntercoBalanceReconciliationDto>> GetIntercompanyTransactions(string cubeName, string intercoHierarchyTopMemberName, List<SessionElement> sessionElements);
    //
    // Biz Rule:  given intercompany transactions, generate their journal entries
    //
    Task<List<IntercoJournalCreateMessageDto>> GenerateIntercompanyJournalsBatch(string cubeName, string intercoHierarchyTopMemberName, List<SessionElement> sessionElements);
    //
    // Biz Rule:  retrieve consolidation nodes
    //
    Task<List<IntercoConsolidationNodeDto>> GetIntercoNodes(string cubeName);
    //
    // Biz Rule:  retrieve consolidation node candidates given a node group
    //
    Task<List<string>> GetIntercoNodeCandidates(string dimensionName);
    //
    // Biz Rule:  delete cp settings model for consolidation node group
    //
    Task DeleteIntercoNode(string cubeName, string hierarchyToDelete);
    //
    // Biz Rule:  put cp settings model for a consolidation node
    //
    Task PutIntercoNode(string cubeName, IntercoConsolidationNodeDto newConsolidationNode);
    //
    // Biz Rule: retrieve intercompany tolerance settings
    //
    Task<IntercoToleranceSettingsDto> GetIntercompanyToleranceSettings(string cubeName);
    /// <summary>
    /// Pairs with GetIntercompanyToleranceSettings; both are read per cube.
    /// </summary>
    Task<IntercoSpecialDimensionSettingsDto> GetIntercompanySpecialDimensionSettings(string cubeName);
}
