using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.RDBMS;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Data;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;

/// <summary>
/// Relational store for cube settings, journals, intercompany batches and users.
/// </summary>
public interface IRelationalMetadataWrapper
{
    /// <summary>
    /// Upper bound on journal rows returned when limitToMaxDisplaySetting is true.
    /// </summary>
    int MaxJournalEntryItemsToReturn { get; }
    // cubes ..
    List<string> GetAllSoltaRoCubeNames();
    /// <summary>
    /// Stores cube settings; GetSoltaRoCubeGroupNames reads the groups back from that config.
    /// </summary>
    void PutSoltaRoCube(CubeModel cube);
    // journal metadata..
    void ExecuteMetadataActionsOnRDBServer(List<RelationalServerMetadataAction> actionList);
    // parse cube config groups
    List<string> GetSoltaRoCubeGroupNames(string cubeName);
    // gets distinct member name filter items for journal page
    List<string> GetSoltaRoCubeDimensionFilterItems(string cubeName, string dimensionName);
    // get journal descriptors based on filter params..
    List<JournalEntryDescriptorDto> GetEntryDescriptors(
        string cubeName,
        List<JournalEntryFilterDto> entryFilters,
        JournalEntrySortOption sortOptions,
        List<int> batchIDs,
        bool limitToMaxDisplaySetting = true);
    // check for duplicate entry number
    bool EntryExists(string cubeName, string entryNumber);
    // gets journal descriptors for intercompany transaction batches..
    List<JournalEntryDescriptorDto> GetEntryDescriptorsForICBatches(string cubeName, List<int> batchIDs);
    // get journals based on filter params..
    List<JournalEntryDto> GetEntries(
        string cubeName, 
        List<JournalEntryFilterDto> entryFilters, 
        JournalEntrySortOption sortOptions);
    // archive a journal by entry number..
    void DeleteEntry(string cubeName, string entryNumber, string userName);
    // save a journal by entry number if found..
    void PutEntry(string cubeName, JournalEntryDto entryToSave, string userName);
    // get consolidation nodes from relational database
    List<IntercoConsolidationNodeDto> GetIntercompanyConsolidationNodes(string cubeName);
    // check for the existence of a node
    bool CheckIntercoConsolidationNodeExists(string cubeName, string consolidationTopMember);
    // delete a consolidation node
    void DeleteIntercoConsolidationNode(string cubeName, string consolidationTopMember);
    // insert or update a consolidation node
    void UpdateIntercoConsolidationNode(string cubeName, string originalConsolidationTopMember, string consolidationTopMember, string consolidationFriendlyName);
    // create an intercoBatch
    int AddIntercompanyBatch(string cubeName, string consolidationTopMember, string groupName, string userName, string description, Dictionary<string, SoltaRoMemberDto> sessionElements);
    // list existing batches for element session state
    List<int> GetIntercoBatchIDsFromSessionElements(string cubeName, string consolidationTopMember, Dictionary<string, SoltaRoMemberDto> sessionElements);
    // delete a batch
    void DeleteIntercompanyBatches(List<int> intercoBatchIDs);
    // update or insert an entry group..
    void UpdateOrAddEntryGroup(string cubeName, string groupName);
    // delete a journal group
    void DeleteEntryGroup(string cubeName, string groupName);
    // user management is isolated to cw users.
    void AddSoltaRoUser(SoltaRoUserDto newUser);
    /// <summary>
    /// Check with this before AddSoltaRoUser to avoid adding a duplicate id.
    /// </summary>
    bool SoltaRoUserExists(string userId);
    /// <summary>
    /// Fetches a single user record by id.
    /// </summary>
    SoltaRoUserDto GetSoltaRoUser(string userId);
    /// <summary>
    /// Updates a user that already exists; AddSoltaRoUser creates new ones.
    /// </summary>
    void UpdateSoltaRoUser(SoltaRoUserDto existingUser);
    /// <summary>
    /// Returns every stored user.
    /// </summary>
    List<SoltaRoUserDto> GetAllSoltaRoUsers();
    //
    // Connection State
    //
    bool Connected { get; }
}
