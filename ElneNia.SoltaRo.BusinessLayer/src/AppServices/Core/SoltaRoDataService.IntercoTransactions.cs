/*
 * Builds intercompany reconciliation rows for a cube by resolving per-dimension subsets,
 * ignore-match members and the company hierarchy under a top member. It then runs one MDX query
 * per intercompany account pair and post-processes the balances that come back.
 * GetICSubsetDefinitions has to run first, because the ignore-match, leaf, rollup and partner
 * lookups all read aliases or members from its dictionary, which holds an entry for every cube
 * dimension or throws. Rollups that carry an elimination-company attribute are mapped to leaf
 * elimination companies, and each unordered pair of leaf companies is mapped, under a symmetric
 * string key, to the rollups containing both. Each transaction then gets the elimination company
 * of its smallest-level common rollup, an offset amount and a tolerance verdict.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;
using Cronos;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.SoltaRo.Framework.Data.Configuration;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Security;
using ElneNia.SoltaRo.Web.Common.Models;
using ElneNia.TM1.REST.Server.RESTUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using DimensionJournalEntryType = ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types.DimensionJournalEntryType;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Reads the balances of each intercompany account pair under the top member for the session
        /// context, then gives each the elimination company of the lowest common parent that has
        /// one, its offset and its tolerance and validity.
        /// </summary>
        public async Task<List<IntercoBalanceReconciliationDto>> GetIntercompanyTransactions(string cubeName, string intercoHierarchyTopMemberName, List<SessionElement> sessionElements)
        {
            var cubeConfig = await GetIntercoEnabledCube(cubeName);
            var server = GetImpersonatingOrDefaultServer();
            var dimensions = cubeConfig.Dimensions.ToList();
            var accounts = cubeConfig.GetMetadata<AccountDimensionMetadata>();
            var companyMetadata = cubeConfig.GetMetadata<CompanyDimensionMetadata>();
            var companyDimName = companyMetadata.DimensionName;
            var partnerDimName = cubeConfig.GetMetadata<OtherCompanyDimensionMetadata>().DimensionName;
            // Holds the tolerance type and its one or two thresholds, which are applied to each
            // transaction after the query results come back.
            var tolerance = await GetIntercompanyToleranceSettings(cubeName);
            var precisionThreshold = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeConfig.GetMetadata<CubeJEMetadata>().JEPrecision);
            // Only Session-type dimensions are validated against the caller's elements.
            // ToDictionary throws if two session elements name the same dimension, and the result
            // is looked up per dimension below to build the WHERE slicers.
            var sessionMembers = ValidateMemberList(server, dimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Session).ToList(),
                sessionElements.ToDictionary(element => element.DimensionName, element => element.ElementName));

            // Subsets are resolved first because the returned dictionary covers every cube
            // dimension or the call throws, so the subsets[...] lookups below cannot miss.
            var subsets = GetICSubsetDefinitions(cubeConfig, server);
            var ignores = GetICIgnoreMatchDefinitions(cubeConfig, server, subsets);
            // Leaves and rollups both use the company subset's alias for display names. Leaves
            // become the company column set and the pairing universe; rollups are the candidates
            // for elimination.
            var leaves = GetLeafCompaniesInHierarchy(server, companyDimName, intercoHierarchyTopMemberName, subsets[companyDimName].Alias);
            var rollups = GetRollupCompaniesInHierarchy(server, companyDimName, intercoHierarchyTopMemberName, subsets[companyDimName].Alias);
            var eliminationCompanies = GetEliminationCompanyMappings(rollups, companyMetadata.EliminationCompanyAttribute, server, companyDimName);
            // Only rollups that map to an elimination company are passed on, so every parent found
            // later is a key of eliminationCompanies.
            var commonParents = GetCommonEliminationCompanyParents(rollups.Where(rollup => eliminationCompanies.ContainsKey(rollup.Name)).ToList(), leaves, server, companyDimName);

            // Session and ignore-match dimensions slice the query; company and partner take the
            // leaves under the top member, the others their subsets. Accounts go on rows per pair.
            var columns = new List<string>();
            var slicers = new List<string>();
            foreach (var dimension in dimensions.Where(dimension => !_comparer.Equals(dimension.Name, accounts.DimensionName)))
            {
                // The order of checks matters: a session dimension is always sliced to its session
                // member, even if it is also the company, partner or an ignore-match dimension.
                if (sessionMembers.TryGetValue(dimension.Name, out var sessionMember))
                    slicers.Add(GetMdxSetForElementList(dimension.Name, dimension.Name, [sessionMember]).Trim('{', '}', ' '));
                else if (_comparer.Equals(dimension.Name, companyDimName))
                    columns.Add(GetMdxSetForElementList(companyDimName, companyDimName, leaves));
                else if (_comparer.Equals(dimension.Name, partnerDimName))
                    columns.Add(GetMdxSetForElementList(partnerDimName, partnerDimName, GetPartnerCompaniesInHierarchy(server, partnerDimName, leaves, subsets[partnerDimName])));
                else if (ignores.TryGetValue(dimension.Name, out var ignore))
                    slicers.Add(GetMdxSetForElementList(dimension.Name, dimension.Name, [new SoltaRoMemberDto { Name = ignore.IgnoreUsingRollupMember.Name }]).Trim('{', '}', ' '));
                else
                    columns.Add(GetMdxSetForSubset(dimension.Name, subsets[dimension.Name]));
            }

            var headerDimensionNames = dimensions.Where(dimension => dimension.JEType is DimensionJournalEntryType.Session or DimensionJournalEntryType.Header).Select(dimension => dimension.Name).ToList();
            var lineDimensionNames = dimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Line).Select(dimension => dimension.Name).ToList();
            var accountSubset = subsets[accounts.DimensionName];
            var transactions = new List<IntercoBalanceReconciliationDto>();
            foreach (var account in GetICAccounts(server, accountSubset, accounts.DimensionName, accounts.AccountTypeAttribute, accounts.IsICAccountAttribute,
                         accounts.CheckAgreeAttribute, accounts.CorrespondingAccountAttribute, accounts.OutOfBalanceAccountAttribute, accountSubset.Alias))
            {
                // Each query puts only the account and its corresponding account on rows, so one
                // server call sees both sides of a single pair.
                var rows = GetMdxSetForElementList(accounts.DimensionName, accounts.DimensionName, [new SoltaRoMemberDto { Name = account.Account.Name }, new SoltaRoMemberDto { Name = account.CorrespondingAccount.Name }]);
                // All column sets are cross-joined with "*". NON EMPTY with TM1IGNORE_BADTUPLES
                // drops empty and invalid combinations, and the WHERE clause is added only when
                // there is at least one slicer.
                var mdx = $"SELECT NON EMPTY TM1IGNORE_BADTUPLES {{ {string.Join(" * ", columns)} }} ON 0, {rows} ON 1 FROM [{RESTTools.EncodeBracketedObjectNameForMdx(cubeConfig.Name)}]"
                          + (slicers.Count > 0 ? $" WHERE ( {string.Join(", ", slicers)} )" : "");
                transactions.AddRange(server.GetOLAPIntercompanyTransactions(cubeConfig.Name, intercoHierarchyTopMemberName, sessionMembers, headerDimensionNames, lineDimensionNames,
                    ignores, subsets, companyDimName, partnerDimName, account, precisionThreshold, tolerance.ToleranceType, tolerance.Tolerance1, tolerance.Tolerance2, mdx));
            }

            // A pair with no balance on either side has nothing to eliminate.
            transactions.RemoveAll(transaction => transaction.Amount == 0 && transaction.CorrespondingAmount == 0);
            foreach (var transaction in transactions)
            {
                // parents stays null when the pair has no entry, that is, when one of the two
                // companies sits under no elimination rollup.
                commonParents.TryGetValue(GetLookupKeyForEliminationCompanyMapping(transaction.Company.Name, transaction.PartnerCompany.Name), out var parents);
                // The smallest Level comes first, so a nested rollup wins. For leaves A and B
                // under R1 (level 1, eliminating to E1), which sits under R0 (level 2, eliminating
                // to E0), E1 is chosen. The indexer cannot miss, because only mapped rollups were
                // passed to GetCommonEliminationCompanyParents.
                var eliminationCompany = parents?.OrderBy(parent => parent.Level).Select(parent => eliminationCompanies[parent.Name]).FirstOrDefault();
                if (eliminationCompany != null)
                    transaction.EliminationCompany = new IntercoMemberDto { DimensionName = companyDimName, Name = eliminationCompany.Name, DisplayName = eliminationCompany.DisplayName, IsLeaf = true, IsValid = true };

                // Balances that agree sum to zero, read debit-positive; the rest goes to the offset account.
                var difference = DebitBalance(transaction.IntercompanyAccount, transaction.Amount) + DebitBalance(transaction.CorrespondingAccount, transaction.CorrespondingAmount);
                // The offset is the negated difference: debit balances of 100 and -95 give a
                // difference of 5 and an offset of -5, while balances that sum to zero give 0.
                transaction.OffsetAmount = difference == 0 ? 0 : -difference;
                // A zero Amount counts as 100% off, which avoids dividing by zero. Otherwise the
                // ratio is taken against the raw Amount, so a difference of 5 on an Amount of 200
                // gives 0.025.
                var percentage = transaction.Amount == 0 ? 1 : Math.Abs(difference / transaction.Amount);
                // Percentage tests only the ratio against Tolerance1. AbsoluteTestPercentage needs
                // both |difference| <= Tolerance1 and ratio <= Tolerance2, and any other type is
                // an absolute test against Tolerance1. With Tolerance1 = 10 and Tolerance2 = 0.02,
                // the 5-on-200 case passes the absolute part but fails the ratio.
                transaction.IsWithinTolerance = tolerance.ToleranceType switch
                {
                    IntercoToleranceType.Percentage => percentage <= tolerance.Tolerance1,
                    IntercoToleranceType.AbsoluteTestPercentage => Math.Abs(difference) <= tolerance.Tolerance1 && percentage <= tolerance.Tolerance2,
                    _ => Math.Abs(difference) <= tolerance.Tolerance1
                };
                // A transaction with incomplete dimension members is still returned; it is only
                // flagged as invalid.
                transaction.IsValid = !transaction.HasIncompleteDimensionMembers(false);
            }
            return transactions;
        }

        /// <summary>
        /// Turns a named subset into a distinct MDX set, using the dimension name as both dimension
        /// and hierarchy. For key "Region" and subset "All" it returns
        /// DISTINCT(TM1SUBSETTOSET([Region].[Region], "All")). The subset name is placed between
        /// quotes as is.
        /// </summary>
        private string GetMdxSetForSubset(string subsetKey, SoltaRoSubsetDto subsetValue)
        {
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(subsetKey);
            var encodedSubsetName = RESTTools.EncodeBracketedObjectNameForMdx(subsetKey);
            return $"DISTINCT(TM1SUBSETTOSET([{encodedMemberName}].[{encodedSubsetName}], \"{subsetValue.Name}\"))";
        }

        /// <summary>
        /// Builds a braced MDX set literal of fully qualified members, with each name
        /// bracket-encoded. Elements A and B in dimension D give "{ [D].[D].[A], [D].[D].[B] }",
        /// and an empty list yields braces with nothing between them.
        /// </summary>
        private string GetMdxSetForElementList(string dimensionName, string hierarchyName, List<SoltaRoMemberDto> elements)
        {
            var encodedDimensionName = RESTTools.EncodeBracketedObjectNameForMdx(dimensionName);
            var encodedHierarchyName = RESTTools.EncodeBracketedObjectNameForMdx(hierarchyName);
            return "{ " + string.Join(", ", elements.Select(element => $"[{encodedDimensionName}].[{encodedHierarchyName}].[{RESTTools.EncodeBracketedObjectNameForMdx(element.Name)}]")) + " }";
        }

        /// <summary>
        /// Maps each unordered pair of leaf companies to the elimination rollups containing both
        /// leaves, kept in the order of the rollup list. A pair where either leaf sits under none
        /// of the given rollups gets no entry.
        /// </summary>
        private Dictionary<string, List<SoltaRoMemberDto>> GetCommonEliminationCompanyParents(List<SoltaRoMemberDto> rollupCompaniesInHierarchy, List<SoltaRoMemberDto> leavesInHierarchy, IOLAPServerConnection server, string companyDimName)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve common parents between two elimination companies.");

            var companyDimMappingsLookup = GetEliminationCompanyLeafToRollupMappings(rollupCompaniesInHierarchy, server, companyDimName);
            var leafCompanyNames = leavesInHierarchy.Select(leaf => leaf.Name).ToList();

            // we need to do for every pairing
            var cross = leafCompanyNames.SelectMany(companyA => leafCompanyNames, (companyA, companyB) => new Tuple<string, string>(companyA, companyB)).ToList();

            var result = new Dictionary<string, List<SoltaRoMemberDto>>(cross.Count, _comparer);

            foreach (var combination in cross)
            {
                var lookupKey = GetLookupKeyForEliminationCompanyMapping(combination.Item1, combination.Item2);

                // we don't need every permutation since A to B is the same as B to A
                if (!result.ContainsKey(lookupKey))
                {
                    var companyaExists = companyDimMappingsLookup.TryGetValue(combination.Item1, out var companyALookup);
                    var companybExists = companyDimMappingsLookup.TryGetValue(combination.Item2, out var companyBLookup);

                    if (companyaExists && companybExists)
                    {
                        // Both lists were filled from rollupCompany.Name, so the default string
                        // comparison used by Intersect sees the same casing on each side.
                        var commonParents = companyALookup.Intersect(companyBLookup).ToList();

                        // Re-selecting from rollupCompaniesInHierarchy turns the names back into
                        // members that carry a Level, which the caller sorts on.
                        result[lookupKey] = rollupCompaniesInHierarchy.Where(company => commonParents.Any(parent => _comparer.Equals(parent, company.Name))).ToList();
                    }
                }
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {result.Count} common parent mappings between two elimination companies.");

            return result;
        }

        /// <summary>
        /// Puts first whichever name sorts later (invariant culture, case ignored), so ("A","B")
        /// and ("B","A") both give "B::A". Names that compare equal give partner::company.
        /// </summary>
        private string GetLookupKeyForEliminationCompanyMapping(string company, string partnerCompany)
        {
            // A to B gives the same key as B to A, so the names are ordered first
            if (string.Compare(company, partnerCompany, StringComparison.InvariantCultureIgnoreCase) <= 0)
            {
                return $"{partnerCompany}::{company}";
            }
            else
            {
                return $"{company}::{partnerCompany}";
            }
        }

        /// <summary>
        /// Inverts the hierarchy: for each rollup it drills down to the leaves and records the
        /// rollup against each one, so a leaf under both R0 and R1 maps to [R0, R1]. It makes one
        /// server query per rollup, and requests no alias because only names are used.
        /// </summary>
        private Dictionary<string, List<string>> GetEliminationCompanyLeafToRollupMappings(List<SoltaRoMemberDto> rollupCompaniesInHierarchy, IOLAPServerConnection server, string companyDimName)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve elimination company leaf to rollup mappings.");

            // use a lookup for case insensitive search
            var lookup = new Dictionary<string, List<string>>(_comparer);

            foreach (var rollupCompany in rollupCompaniesInHierarchy)
            {
                foreach (var leafCompany in GetLeafCompaniesInHierarchy(server, companyDimName, rollupCompany.Name, null))
                {
                    if (!lookup.ContainsKey(leafCompany.Name))
                    {
                        lookup.Add(leafCompany.Name, new List<string>(0));
                    }

                    lookup[leafCompany.Name].Add(rollupCompany.Name);
                }
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {lookup.Count} elimination company leaf to rollup mappings.");

            return lookup;
        }

        /// <summary>
        /// Reads each rollup's elimination-company attribute, loads the named member, and maps the
        /// rollup name to that member. Rollups with a missing or blank attribute are skipped. A
        /// mapped member that is not level 0 throws CubeConfigurationInvalidException, which ends
        /// the whole retrieval, and Add throws if a rollup name repeats under _comparer.
        /// </summary>
        private Dictionary<string, SoltaRoMemberDto> GetEliminationCompanyMappings(List<SoltaRoMemberDto> rollupCompaniesInHierarchy, string eliminationCompanyAttributeName, IOLAPServerConnection server, string companyDimName)
        {
            _logger.LogDebug("Retrieve elimination company mappings.");

            // use a lookup for case insensitive search
            var lookup = new Dictionary<string, SoltaRoMemberDto>(rollupCompaniesInHierarchy.Count, _comparer);

            foreach (var rollupCompany in rollupCompaniesInHierarchy)
            {
                if (rollupCompany.AttributeValues.TryGetValue(eliminationCompanyAttributeName, out var eliminationCompanyName) && !string.IsNullOrWhiteSpace(eliminationCompanyName))
                {
                    var eliminationCompany = server.GetSingleOLAPDimensionMember(companyDimName, eliminationCompanyName, true, out _);

                    // validate that the elimination company mapping is a leaf.
                    if (eliminationCompany.Level == 0)
                    {
                        lookup.Add(rollupCompany.Name, eliminationCompany);

                        _logger.LogDebug("Found elimination company mapping for '" + rollupCompany.Name + "': " + eliminationCompany.Name);
                    }
                    else
                    {
                        throw new CubeConfigurationInvalidException($"The mapped elimination company '{eliminationCompanyName}' for rollup company '{rollupCompany.Name}' is not a leaf element in the '{companyDimName}' dimension.");
                    }
                }
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {lookup.Count} elimination company mappings.");

            return lookup;
        }

        /// <summary>
        /// Recursively drills down from the given member and keeps only level-0 members. DISTINCT
        /// makes a leaf reachable through several parents appear once.
        /// </summary>
        private List<SoltaRoMemberDto> GetLeafCompaniesInHierarchy(IOLAPServerConnection server, string companyDimName, string intercoRollupMemberName, string alias)
        {
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(companyDimName);
            var encodedIntercoRollupMemberName = RESTTools.EncodeBracketedObjectNameForMdx(intercoRollupMemberName);
            var mdx = $"DISTINCT(TM1FILTERBYLEVEL( TM1DRILLDOWNMEMBER( {{ [{encodedMemberName}].[{encodedIntercoRollupMemberName}] }}, ALL, RECURSIVE ), 0))";

            return GetDimensionElementsFromMdx(server, companyDimName, mdx, alias);
        }

        /// <summary>
        /// Takes the DESCENDANTS of the member, puts them in hierarchy order with HIERARCHIZE so
        /// parents precede children, and keeps only non-leaves. The top member itself is included
        /// when it is consolidated.
        /// </summary>
        private List<SoltaRoMemberDto> GetRollupCompaniesInHierarchy(IOLAPServerConnection server, string companyDimName, string intercoRollupMemberName, string alias)
        {
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(companyDimName);
            var encodedIntercoRollupMemberName = RESTTools.EncodeBracketedObjectNameForMdx(intercoRollupMemberName);
            var mdx = $"FILTER( HIERARCHIZE( DESCENDANTS( [{encodedMemberName}].[{encodedMemberName}].[{encodedIntercoRollupMemberName}] ) ), NOT ISLEAF( [{encodedMemberName}].[{encodedMemberName}].CurrentMember))";

            return GetDimensionElementsFromMdx(server, companyDimName, mdx, alias);
        }

        /// <summary>
        /// Runs the MDX as an expression filter with no sorting, so members come back in the order
        /// the expression yields them.
        /// </summary>
        private List<SoltaRoMemberDto> GetDimensionElementsFromMdx(IOLAPServerConnection server, string dimensionName, string mdx, string alias)
        {
            return server.GetOLAPDimensionMemberNames(dimensionName, alias, MemberFilterType.Expression, mdx, MemberSortType.None, true, true);
        }

        /// <summary>
        /// Reads the partner subset and keeps, in subset order, only members whose name matches a
        /// leaf company under the top member. A partner outside that hierarchy is dropped.
        /// </summary>
        private List<SoltaRoMemberDto> GetPartnerCompaniesInHierarchy(IOLAPServerConnection server, string partnerCompanyDimName, List<SoltaRoMemberDto> leafCompanies, SoltaRoSubsetDto subset)
        {
            var partnerCompanies = server.GetOLAPDimensionMemberNames(partnerCompanyDimName, subset.Alias, MemberFilterType.Subset, subset.Name, MemberSortType.None, true, true);

            return partnerCompanies.Where(partnerCompany => leafCompanies.Any(leafCompany => _comparer.Equals(leafCompany.Name, partnerCompany.Name))).ToList();
        }

        /// <summary>
        /// For each dimension not marked MustMatch, loads the configured read-parent and post
        /// members and wraps them in a mapping keyed by dimension name. Dimensions marked MustMatch
        /// get no entry. The read parent becomes a WHERE slicer in GetIntercompanyTransactions.
        /// </summary>
        private Dictionary<string, IntercoIgnoreMatchMappingDto> GetICIgnoreMatchDefinitions(CubeModel cubeConfig, IOLAPServerConnection server, Dictionary<string, SoltaRoSubsetDto> subsets)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve intercompany ignore match settings.");

            var dimensions = cubeConfig.Dimensions.ToList();

            var result = new Dictionary<string, IntercoIgnoreMatchMappingDto>(dimensions.Count, _comparer);

            foreach (var dimension in dimensions)
            {
                var meta = dimension.GetMetadata<DimensionICElimsMetadata>();
                if (!meta.MustMatch)
                {
                    // get the simplified member from the subset if specified
                    subsets.TryGetValue(dimension.Name, out var subset);
                    // The alias is null when the dimension has no subset entry, which skips the
                    // display-name step below.
                    var aliasAttributeName = subset?.Alias;

                    // load the pregiven members to be used in the ignore match
                    var readParent = server.GetSingleOLAPDimensionMember(dimension.Name, meta.NoMatchReadParent, true, out var readParentIsLeaf);
                    var postMember = server.GetSingleOLAPDimensionMember(dimension.Name, meta.NoMatchPostMember, true, out var postMemberIsLeaf);

                    // load the descriptions into the retrieved members if an alias attribute is specified
                    if (!string.IsNullOrWhiteSpace(aliasAttributeName))
                    {
                        readParent.AttributeValues.TryGetValue(aliasAttributeName, out var readParentDescription);
                        // A blank alias value falls back to the member name, and the same applies
                        // to the post member.
                        readParent.DisplayName = string.IsNullOrWhiteSpace(readParentDescription) ? readParent.Name : readParentDescription;

                        postMember.AttributeValues.TryGetValue(aliasAttributeName, out var postMemberDescription);
                        postMember.DisplayName = string.IsNullOrWhiteSpace(postMemberDescription) ? postMember.Name : postMemberDescription;
                    }

                    result.Add(dimension.Name, new IntercoIgnoreMatchMappingDto()
                    {
                        IsValid = true,
                        DimensionName = dimension.Name,
                        IgnoreUsingRollupMember = new IntercoMemberDto()
                        {
                            DimensionName = dimension.Name,
                            Name = readParent.Name,
                            DisplayName = readParent.DisplayName,
                            IsLeaf = readParentIsLeaf,
                            IsValid = true
                        },
                        PostToLeafMember = new IntercoMemberDto()
                        {
                            DimensionName = dimension.Name,
                            Name = postMember.Name,
                            DisplayName = postMember.DisplayName,
                            IsLeaf = postMemberIsLeaf,
                            IsValid = true
                        }
                    });
                }
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {result.Count} intercompany ignore match settings.");

            return result;
        }

        /// <summary>
        /// Resolves one subset per cube dimension, trying the intercompany-elimination subset first
        /// and then the journal-entry subset. A dimension with neither resolvable throws
        /// SubsetDoesNotExistException, so a returned dictionary covers every dimension. Both
        /// attempts use the journal-entry alias override.
        /// </summary>
        private Dictionary<string, SoltaRoSubsetDto> GetICSubsetDefinitions(CubeModel cubeConfig, IOLAPServerConnection server)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve intercompany subset settings.");

            var dimensions = cubeConfig.Dimensions.ToList();

            var result = new Dictionary<string, SoltaRoSubsetDto>(dimensions.Count, _comparer);

            foreach (var dimension in dimensions)
            {
                // Attribute definitions are read once per dimension and passed on, so
                // GetSubsetInfo can check the alias override.
                var attributes = server.GetOLAPMemberAttributeDefinitions(dimension.Name, false);
                var meta = dimension.GetMetadata<DimensionICElimsMetadata>();
                var jemeta = dimension.GetMetadata<DimensionJEMetadata>();

                // prefer the stored subset in the balancing dimension metadata
                SoltaRoSubsetDto subsetDef = null;
                if (!string.IsNullOrWhiteSpace(meta.Subset))
                {
                    subsetDef = GetSubsetInfo(server, dimension.Name, dimension.Name, meta.Subset, jemeta.SubsetAliasOverride, attributes);
                }
                // now try grabbing the subset from the journal entry subset metadata specification
                if (subsetDef == null && !string.IsNullOrWhiteSpace(jemeta.Subset))
                {
                    subsetDef = GetSubsetInfo(server, dimension.Name, dimension.Name, jemeta.Subset, jemeta.SubsetAliasOverride, attributes);
                }

                if (subsetDef == null)
                {
                    throw new SubsetDoesNotExistException(dimension.Name, meta.Subset ?? jemeta.Subset);
                }

                result.Add(dimension.Name, subsetDef);
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {result.Count} intercompany subset settings.");

            return result;
        }

        /// <summary>
        /// Returns null when the server has no such subset, which lets the caller try the next
        /// candidate.
        /// </summary>
        private SoltaRoSubsetDto GetSubsetInfo(IOLAPServerConnection server, string dimensionName, string hierarchyName, string subsetName, string aliasOverride, List<SoltaRoMemberAttributeDto> elementAttributes)
        {
            var subset = server.GetSubsetForDimensionHierarchy(dimensionName, hierarchyName, subsetName);
            if (subset == null)
                return null;

            var result = new SoltaRoSubsetDto()
            {
                Name = subset.Name,
                Alias = subset.Alias,
                IsPrivate = subset.IsPrivate
            };

            // now is the time to use the override attribute name
            if (string.IsNullOrWhiteSpace(aliasOverride))
            {
                return result;
            }

            // The override replaces the subset's alias only when an attribute of that name exists
            // and its AttributeType is the enum's default value. Otherwise the subset's own alias
            // stays.
            var aliasAttribute = elementAttributes.FirstOrDefault(attribute => _comparer.Equals(attribute.Name, aliasOverride));

            if (aliasAttribute != null && aliasAttribute.AttributeType == default)
            {
                result.Alias = aliasAttribute.Name;
            }

            return result;
        }
    }
}
