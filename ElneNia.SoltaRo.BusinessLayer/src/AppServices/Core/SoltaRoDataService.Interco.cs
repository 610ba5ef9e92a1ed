using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core;

/// <summary>
/// The members of ISoltaRoDataService that the other pieces leave unwritten: subsets, cube values,
/// make-current and reverse of an entry, and the intercompany node and settings calls.
/// </summary>
public partial class SoltaRoDataService
{
    public async Task<List<SoltaRoSubsetDto>> GetOLAPDimensionSubsets(string dimensionName, bool excludePrivate = true)
    {
        var subsets = GetImpersonatingOrDefaultServer().GetOLAPDimensionSubsets(dimensionName, true);
        return excludePrivate ? subsets.Where(subset => !subset.IsPrivate).ToList() : subsets;
    }

    /// <summary>
    /// Reads the cells through the cube's account dimension, so credit-type accounts are flagged.
    /// </summary>
    public async Task<List<SoltaRoCubeCellValueDto>> GetCubeValues(string cubeName, List<SoltaRoCubeCellQueryDto> requests)
    {
        var cubeConfig = await GetSoltaRoCube(cubeName);
        var accountMetadata = cubeConfig.GetMetadata<AccountDimensionMetadata>();
        return GetImpersonatingOrDefaultServer().GetOLAPCubeValues(cubeConfig.Name, accountMetadata?.DimensionName,
            accountMetadata?.AccountTypeAttribute, requests);
    }

    public Task<JournalEntryDto> MakeCurrentExistingEntry(string cubeName, string entryNumber, List<SessionElement> sessionElements)
        => CreateEntryFromExisting(cubeName, entryNumber, sessionElements, JournalEntryAction.MakeCurrent);

    public Task<JournalEntryDto> ReverseExistingEntry(string cubeName, string entryNumber, List<SessionElement> sessionElements)
        => CreateEntryFromExisting(cubeName, entryNumber, sessionElements, JournalEntryAction.Reverse);

    /// <summary>
    /// Runs the action through UpdateEntries, which numbers and saves the new entry, and returns it.
    /// </summary>
    private async Task<JournalEntryDto> CreateEntryFromExisting(string cubeName, string entryNumber, List<SessionElement> sessionElements, JournalEntryAction action)
    {
        var request = new JournalEntriesUpdateRequestDto
        {
            SessionElements = sessionElements.ToDictionary(element => element.DimensionName, element => element.ElementName),
            EntryActions = new Dictionary<string, JournalEntryAction> { { entryNumber, action } }
        };
        var result = (await UpdateEntries(cubeName, request)).First();
        if (!result.UpdateResult || result.NewEntryDescriptor == null)
            throw new JournalUpdateFailedException(new Exception(result.UpdateErrorMessage), entryNumber);
        return await GetEntry(cubeName, result.NewEntryDescriptor.EntryNumber);
    }

    /// <summary>
    /// The consolidated members of the dimension, which can serve as consolidation nodes.
    /// </summary>
    public async Task<List<string>> GetIntercoNodeCandidates(string dimensionName)
    {
        return GetImpersonatingOrDefaultServer()
            .GetOLAPDimensionMemberNames(dimensionName, null, MemberFilterType.None, null, MemberSortType.Alphabetical, true, false)
            .Where(member => member.Level > 0)
            .Select(member => member.Name)
            .ToList();
    }

    public async Task DeleteIntercoNode(string cubeName, string hierarchyToDelete)
    {
        var saveCube = (SaveCubeModel)(await GetIntercoEnabledCube(cubeName)).ToSaveModel();
        saveCube.ElimsHierarchies.RemoveAll(hierarchy => _comparer.Equals(hierarchy.Name, hierarchyToDelete));
        _databaseRepositoryService.SetCube(saveCube);
    }

    /// <summary>
    /// Adds the node, or replaces the node of the same member name.
    /// </summary>
    public async Task PutIntercoNode(string cubeName, IntercoConsolidationNodeDto newConsolidationNode)
    {
        var saveCube = (SaveCubeModel)(await GetIntercoEnabledCube(cubeName)).ToSaveModel();
        var node = new ICElimsHierarchyModel(newConsolidationNode.MemberName).ToSaveModel();
        node.DisplayName = string.IsNullOrWhiteSpace(newConsolidationNode.FriendlyName) ? node.Name : newConsolidationNode.FriendlyName;
        var index = saveCube.ElimsHierarchies.FindIndex(hierarchy => _comparer.Equals(hierarchy.Name, node.Name));
        if (index >= 0)
        {
            node.Id = saveCube.ElimsHierarchies[index].Id;
            saveCube.ElimsHierarchies[index] = node;
        }
        else
        {
            saveCube.ElimsHierarchies.Add(node);
        }
        await PutSoltaRoCube(new CubeModel(saveCube));
    }

    public async Task<IntercoToleranceSettingsDto> GetIntercompanyToleranceSettings(string cubeName)
    {
        var metadata = (await GetIntercoEnabledCube(cubeName)).GetMetadata<CubeICElimsMetadata>();
        return new IntercoToleranceSettingsDto
        {
            ToleranceType = metadata.Type switch
            {
                ICElimsToleranceType.Percentage => IntercoToleranceType.Percentage,
                ICElimsToleranceType.AbsoluteThenPercentage => IntercoToleranceType.AbsoluteTestPercentage,
                _ => IntercoToleranceType.Absolute
            },
            Tolerance1 = metadata.Tolerance1,
            Tolerance2 = metadata.Tolerance2
        };
    }

    public async Task<IntercoSpecialDimensionSettingsDto> GetIntercompanySpecialDimensionSettings(string cubeName)
    {
        var cube = await GetIntercoEnabledCube(cubeName);
        return new IntercoSpecialDimensionSettingsDto
        {
            CompanyDimensionName = cube.GetMetadata<CompanyDimensionMetadata>()?.DimensionName,
            PartnerCompanyDimensionName = cube.GetMetadata<OtherCompanyDimensionMetadata>()?.DimensionName,
            AccountDimensionName = cube.GetMetadata<AccountDimensionMetadata>()?.DimensionName
        };
    }

    /// <summary>
    /// Writes one elimination entry per valid intercompany transaction: at the elimination company
    /// each side's balance is reversed, and any difference goes to the offset account. Each entry is
    /// numbered and saved on its own; a failure is reported in its message and the batch goes on.
    /// The entries are recorded as one batch of the node and session members; the entries of an
    /// earlier batch of the same selections are deleted with it, so a period holds one set.
    /// </summary>
    public async Task<List<IntercoJournalCreateMessageDto>> GenerateIntercompanyJournalsBatch(string cubeName, string intercoHierarchyTopMemberName, List<SessionElement> sessionElements)
    {
        var dimensions = await GetIntercompanySpecialDimensionSettings(cubeName);
        var transactions = await GetIntercompanyTransactions(cubeName, intercoHierarchyTopMemberName, sessionElements);
        var postToGroup = (await GetIntercoEnabledCube(cubeName)).GetMetadata<CubeICElimsMetadata>().PostToGroup;
        var results = new List<IntercoJournalCreateMessageDto>(transactions.Count);
        var sessionMembers = sessionElements.ToDictionary(element => element.DimensionName, element => new SoltaRoMemberDto { Name = element.ElementName });
        var earlierBatches = _sqlMetadataWrapper.GetIntercoBatchIDsFromSessionElements(cubeName, intercoHierarchyTopMemberName, sessionMembers);
        if (earlierBatches.Count > 0)
        {
            var deleted = await UpdateEntries(cubeName, new JournalEntriesUpdateRequestDto
            {
                SessionElements = sessionElements.ToDictionary(element => element.DimensionName, element => element.ElementName),
                EntryActions = _sqlMetadataWrapper.GetEntryDescriptorsForICBatches(cubeName, earlierBatches).ToDictionary(descriptor => descriptor.EntryNumber, _ => JournalEntryAction.Delete)
            });
            var refused = deleted.FirstOrDefault(result => !result.UpdateResult);
            if (refused != null)
                throw new JournalUpdateFailedException(new Exception(refused.UpdateErrorMessage), refused.OriginalEntryNumber);
            _sqlMetadataWrapper.DeleteIntercompanyBatches(earlierBatches);
        }
        // A batch belongs to a group of the cube: the one its entries are posted to, else the new entries' own.
        _sqlMetadataWrapper.UpdateOrAddEntryGroup(cubeName, postToGroup ?? "");
        var batchId = _sqlMetadataWrapper.AddIntercompanyBatch(cubeName, intercoHierarchyTopMemberName, postToGroup ?? "", _userSession.UserName,
            $"Eliminations {intercoHierarchyTopMemberName} {string.Join(" ", sessionElements.Select(element => element.ElementName))}", sessionMembers);
        foreach (var transaction in transactions.Where(transaction => transaction.IsValid))
        {
            try
            {
                var entry = await GetNewEntry(cubeName, sessionElements, true);
                entry.Descriptor.Description = $"Elimination {transaction.Company?.Name} / {transaction.PartnerCompany?.Name}";
                entry.Descriptor.Group = postToGroup ?? entry.Descriptor.Group;
                entry.Descriptor.IntercoBatchId = batchId.ToString();
                entry.Lines = new List<JournalEntryLineDto>
                {
                    GetEliminationLine(dimensions, transaction.EliminationCompany?.Name, transaction.PartnerCompany?.Name, transaction.IntercompanyAccount?.Name, DebitBalance(transaction.IntercompanyAccount, transaction.Amount)),
                    GetEliminationLine(dimensions, transaction.EliminationCompany?.Name, transaction.Company?.Name, transaction.CorrespondingAccount?.Name, DebitBalance(transaction.CorrespondingAccount, transaction.CorrespondingAmount))
                };
                var difference = -transaction.OffsetAmount;
                if (difference != 0 && transaction.OffsetAccount != null)
                {
                    entry.Lines.Add(GetEliminationLine(dimensions, transaction.EliminationCompany?.Name, transaction.PartnerCompany?.Name, transaction.OffsetAccount.Name, -difference));
                }
                // The balance's other members are posted to: a line dimension's on every line, a header dimension's in the header.
                foreach (var member in transaction.OtherDimensionPostMembers ?? [])
                {
                    if (transaction.LineDimensionNames?.Contains(member.Key, _comparer) == true)
                        entry.Lines.ForEach(line => line.LineSelections[member.Key] = member.Value.Name);
                    else if (transaction.HeaderDimensionNames?.Contains(member.Key, _comparer) == true)
                        entry.HeaderSelections[member.Key] = member.Value.Name;
                }
                var saved = await SaveEntry(cubeName, entry);
                results.Add(new IntercoJournalCreateMessageDto { CreateResult = true, CreatedEntryDescriptor = saved.Descriptor });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Could not create the elimination entry for '{transaction.Company?.Name}' and '{transaction.PartnerCompany?.Name}'.");
                results.Add(new IntercoJournalCreateMessageDto { CreateResult = false, CreateErrorMessage = ex.Message });
            }
        }
        return results;
    }

    /// <summary>
    /// The cube value as a debit-positive balance: a credit account holds its credit balance as a
    /// positive value, as posting adds credits to it.
    /// </summary>
    private static double DebitBalance(IntercoAccountMemberDto account, double value) => account?.IsCreditAccount == true ? -value : value;

    /// <summary>
    /// A line that reverses the debit-positive balance: a debit balance is credited, a credit one debited.
    /// </summary>
    private static JournalEntryLineDto GetEliminationLine(IntercoSpecialDimensionSettingsDto dimensions, string company, string partnerCompany, string account, double balance)
    {
        return new JournalEntryLineDto
        {
            LineSelections = new Dictionary<string, string>
            {
                { dimensions.CompanyDimensionName, company },
                { dimensions.PartnerCompanyDimensionName, partnerCompany },
                { dimensions.AccountDimensionName, account }
            },
            DebitAmount = balance < 0 ? -balance : 0,
            CreditAmount = balance > 0 ? balance : 0
        };
    }

    private async Task<CubeModel> GetIntercoEnabledCube(string cubeName)
    {
        var cube = await GetSoltaRoCube(cubeName);
        if (!cube.IsICElimsEnabled)
            throw new IntercoNotEnabledException(cubeName);
        return cube;
    }
}
