using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.OLAP;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;

/// <summary>
/// One live connection to a cube server, possibly impersonating a user; it caches metadata and
/// tracks idle time for expiry.
/// </summary>
public interface IOLAPServerConnection
{
    /// <summary>
    /// Raw server handle that bypasses this connection's cache.
    /// </summary>
    IServer GetServer();
    /// <summary>
    /// Drops the connection and its cache; ClearCache keeps the connection and only empties the
    /// cache.
    /// </summary>
    void DisconnectAndClearCache();
    void ClearCache();
    //
    // Datasource Timeout Metadata
    //
    DateTime LastUsed { get; }
    /// <summary>
    /// Call on each use so that Expired measures idle time from LastUsed.
    /// </summary>
    void UpdateLastUsed();
    bool Expired();
    /// <summary>
    /// Together with ImpersonatingAsUser, identifies which pooled connection this is.
    /// </summary>
    string StoredConnectionId { get; }
    string ImpersonatingAsUser { get; }
    /// <summary>
    /// Server account the connection is logged in as.
    /// </summary>
    OLAPUserDto ConnectedUser { get; }
    // compare security string to control object, returning t/f.
    bool CheckOLAPServerUserExists(string olapUserName);
    // get the user info from the server.
    OLAPUserDto GetOLAPServerUser(string userName);
    
    /// <summary>
    /// Determines whether [is olap server user admin].
    /// </summary>
    /// <returns>true if is administrator for OLAP or SQL</returns>
    /// <exception cref="System.Exception">
    /// Security object not found in olap server.
    /// </exception>
    bool IsOlapServerUserAdmin();
    
    // get the user collection from the server
    Dictionary<string, OLAPUserDto> GetAllOLAPServerUsers();
    //
    // Cube API
    //
    List<string> GetAllOLAPServerCubeNames(bool includeControlObjects = false);
    //
    // Dimension API
    //
    List<string> GetAllOLAPServerDimensionNames(bool includeControlObjects = false);
    //
    // Cube API
    //
    List<string> GetOLAPCubeDimensionNames(string cubeName);
    //
    //  Subsets Collection
    //
    List<SoltaRoSubsetDto> GetOLAPDimensionSubsets(string dimensionName, bool sortAlpha);
    //
    //  Member Attribute Collection
    //
    List<SoltaRoMemberAttributeDto> GetOLAPMemberAttributeDefinitions(string dimensionName, bool sortAlpha);
    //
    // Dimension Member Service
    //
    SoltaRoMemberDto GetSingleOLAPDimensionMember(string dimensionName, string memberName, bool includeAttributesInOutput);
    /// <summary>
    /// The memberIsLeaf output tells leaves apart from consolidated members without a second
    /// lookup.
    /// </summary>
    SoltaRoMemberDto GetSingleOLAPDimensionMember(string dimensionName, string memberName, bool includeAttributesInOutput, out bool memberIsLeaf);

    /// <summary>
    /// Looks up a subset within one hierarchy of the dimension.
    /// </summary>
    SoltaRoSubsetDto GetSubsetForDimensionHierarchy(string dimensionName, string hierarchyName, string subsetName);
    /// <summary>
    /// Filter and sort follow MemberFilterType and MemberSortType; memberFilterValue applies only
    /// to Subset or Expression.
    /// </summary>
    List<SoltaRoMemberDto> GetOLAPDimensionMemberNames(string dimensionName, string selectedAliasName, MemberFilterType memberFilterType, string memberFilterValue, MemberSortType memberSortType, bool sortAscending, bool includeAttributesInOutput);
    //
    // Server Metadata Commands API, pass in a list of actions to parse up and run
    //
    void ExecuteMetadataActionsOnOLAPServer(List<OLAPServerMetadataAction> actionList);
    /// <summary>
    /// Checks members against the dimension config, and against configured subsets when
    /// validateAgainstSubset is set.
    /// </summary>
    List<SoltaRoValidateMemberResultDto> ValidateOLAPMemberNames(List<SoltaRoValidateMemberQueryDto> memberList, List<DimensionModel> dimensionConfigInfo, bool includeAttributesInOutput, bool validateAgainstSubset);
    // Intercompany ..
    List<SoltaRoMemberDto> GetOLAPIntercompanyHierarchyPossibilities(string dimensionName, string selectedAliasName, MemberSortType memberSortType, bool sortAscending);

    /// <summary>
    /// The crAsNegative attribute on the account dimension decides per account whether credit
    /// values are shown with a negated sign.
    /// </summary>
    List<SoltaRoCubeCellValueDto> GetOLAPCubeValues(
        string cubeName,
        string accountDimensionName,
        string crAsNegativeAttributeName,
        List<SoltaRoCubeCellQueryDto> valueRequests);
    // side by side cell value updates..
    List<SoltaRoCubeCellUpdateResultDto> UpdateOLAPCubeValues(string cubeName,
        List<SoltaRoCubeCellUpdateRequestDto> valueRequests);

    //
    // cpOLAPCubeMonitorImpl - legacy cls for MDX parse and comments extraction..
    //
    List<IntercoBalanceReconciliationDto> GetOLAPIntercompanyTransactions(string cubeName,
        string intercoHierarchyTopMemberName,
        Dictionary<string, SoltaRoMemberDto> sessionMembers,
        List<string> headerDimensionNames, List<string> rowDimensionNames,
        Dictionary<string, IntercoIgnoreMatchMappingDto> intercoIgnoreMatchSettings,
        Dictionary<string, SoltaRoSubsetDto> intercoSourceSubsetSettings,
        string companyDimName, string partnerCompanyDimName,
        IntercoAccountMappingDto accountMapping,
        double precisionThreshold,
        ElneNia.SoltaRo.Framework.Data.Interco.IntercoToleranceType intercoToleranceType,
        double intercoTolerance1,
        double intercoTolerance2,
        string mdxQuery);
    //
    // Transaction Mechanism ..
    //
    void BeginTransaction(string transactionId);
    /// <summary>
    /// Must get the transactionId passed to BeginTransaction; RollbackTransaction follows the same
    /// rule.
    /// </summary>
    void CommitTransaction(string transactionId);
    /// <summary>
    /// Rolls back the work done under the given transaction id.
    /// </summary>
    void RollbackTransaction(string transactionId);
    //
    // Connection State
    //
    bool Connected { get; }
}
