/*
 * Declares the client-side contract for calls to an app server, whose address AppServerUrl
 * exposes. It covers a connectivity ping, cube definitions and their entry groups and suffixes,
 * member-name validation, user credentials and user lists, interco consolidation nodes, and
 * journal entries. Most operations are scoped by a cube name string.
 */
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Framework.Data.Security;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Client.Services
{
    public interface IAppServerService
    {
        string AppServerUrl { get; }
        bool PingApiServer();
        List<CubeDefinitionDto> GetAllSoltaRoCubes();
        /// <summary>
        /// Returns the same DTO type that PutSoltaRoCube accepts and returns.
        /// </summary>
        SoltaRoCubeDto GetSoltaRoCubeTemplate(string cubeName);
        SoltaRoCubeDto PutSoltaRoCube(SoltaRoCubeDto cube);
        List<string> GetEntryGroups(string cubeName);
        void DeleteEntryGroup(string cubeName, string groupName);
        /// <summary>
        /// displayOrder is a byte, so it ranges from 0 to 255.
        /// </summary>
        EntryGroupDto PutEntryGroup(string cubeName, string groupName, byte displayOrder);
        List<EntrySuffixDto> GetEntrySuffixes(string cubeName);
        /// <summary>
        /// Suffixes are addressed by their string suffixId here and in ResetEntrySuffixCounter,
        /// while PutEntrySuffix takes a whole EntrySuffixDto.
        /// </summary>
        void DeleteEntrySuffix(string cubeName, string suffixId);
        EntrySuffixDto PutEntrySuffix(string cubeName, EntrySuffixDto entrySuffix);
        void ResetEntrySuffixCounter(string cubeName, string suffixId);
        List<string> GetAllOLAPServerCubeNames();
        List<SoltaRoValidateMemberResultDto> ValidateSoltaRoMemberNames(string cubeName,
            List<SoltaRoValidateMemberQueryDto> members, bool includeAttributes, bool validateAgainstConfig);

        //Login methods
        void SetUserCredentials(string userName, string password);
        SoltaRoUserDto WhoAmI();

        //Security methods
        List<SoltaRoUserDto> GetAllSoltaRoUsers();
        List<OLAPUserDto> GetAllOLAPServerUsers();
        SoltaRoUserDto PutSoltaRoUser(SoltaRoUserDto user);
        void Disconnect();

        //Interco methods
        List<IntercoConsolidationNodeDto> GetIntercoNodes(string cubeName);
        List<string> GetIntercoNodeCandidates(string dimensionName);
        /// <summary>
        /// Unlike the other delete methods, this one reports its outcome as a bool.
        /// </summary>
        bool DeleteIntercoNode(string cubeName, string hierarchyToDelete);
        void PutIntercoNode(string cubeName, IntercoConsolidationNodeDto newConsolidationNode);

        //Journal methods
        List<JournalEntryDescriptorDto> GetEntryDescriptors(string cubeName, List<JournalEntryFilterDto> entryFilters,
            JournalEntrySortOption sortOption);
        /// <summary>
        /// Takes the same filter and sort arguments as GetEntryDescriptors but returns full
        /// JournalEntryDto objects instead of descriptors.
        /// </summary>
        List<JournalEntryDto> GetEntries(string cubeName, List<JournalEntryFilterDto> entryFilters,
            JournalEntrySortOption sortOption);
        JournalEntryDto PutEntry(string cubeName, JournalEntryDto entryToSave);
        /// <summary>
        /// Returns a list of update results rather than a single outcome.
        /// </summary>
        List<JournalEntryUpdateResultDto> UpdateEntries(string cubeName, JournalEntriesUpdateRequestDto updateRequest);
        void DeleteEntry(string cubeName, string entryNumber);
    }
}
