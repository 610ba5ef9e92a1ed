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

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Returns one reconciliation entry per match produced by the server-side rule evaluation,
        /// with parent, elimination company, descriptions and common parents added. The server
        /// connection is closed on every path, and any failure is logged and rethrown.
        /// </summary>
        public async Task<List<IntercoBalanceReconciliationDto>> GetIntercompanyTransactions(string cubeName, string intercoHierarchyTopMemberName, List<SessionElement> sessionElements)
        {
            _logger.Log(LogLevel.Debug, $"Start GetIntercompanyTransactions | cube: {cubeName}"
                                            + "; rollup company: "
                                            + intercoHierarchyTopMemberName
                                            + "; element count: " + sessionElements.Count);

            var result = new List<IntercoBalanceReconciliationDto>(0);

            var cubeConfig = await _databaseConfigurationService.GetCubeConfiguration(cubeName);
            var metadata = cubeConfig.GetMetadata<CubeIntercoElimsMetadata>();

            var server = _olapDataService.OpenServerConnection(metadata.TM1ServerName);

            try
            {
                var companyDimName = metadata.CompanyDimension;
                var measureDimName = metadata.MeasureDimension;
                var imputedMeasureDimName = metadata.ImputedMeasureDimension;
                var eliminationAccountAttributeName = metadata.ElimAccountAttr;

                // First throws when no session element belongs to the measure dimension or that
                // element carries no names, so a measure selection is required.
                var measureName = sessionElements.First(el => _comparer.Equals(el.DimensionName, measureDimName)).ElementNames.First();

                // get the element count
                var specElemCount = metadata.ElementCount;

                // get the subset definitions for all dimensions
                var subsets = GetICSubsetDefinitions(cubeConfig, server);

                // get the ignore match definitions for all dimensions
                var ignores = GetICIgnoreMatchDefinitions(cubeConfig, server, subsets);

                // get the rollup companies underneath the interco top member.
                var rollupCompaniesInHierarchy = GetRollupCompaniesInHierarchy(server, companyDimName, intercoHierarchyTopMemberName, null);

                // get the elimination company mappings
                var companyEliminationMappings = GetEliminationCompanyMappings(rollupCompaniesInHierarchy, metadata.ElimCompanyAttr, server, companyDimName);

                // get the leaf companies underneath the interco top member
                var leavesInHierarchy = GetLeafCompaniesInHierarchy(server, metadata.CompanyDimension, intercoHierarchyTopMemberName, null);

                // Keys are built from pairs of leaf names, so the lookup at the end of the match
                // loop uses the same key order as GetLookupKeyForEliminationCompanyMapping.
                var commonEliminationParents = GetCommonEliminationCompanyParents(rollupCompaniesInHierarchy, leavesInHierarchy, server, companyDimName);

                // Partner descriptions come from the company dimension's subset, filtered to
                // leaves under the top member.
                var partnerCompaniesInScope = GetPartnerCompaniesInHierarchy(server, cubeConfig.GetDimension(companyDimName).GetMetadata<DimensionICElimsMetadata>().PartnerDimension, leavesInHierarchy, subsets[companyDimName]);

                // A leaf under several rollups appears once per rollup here, so the list may hold
                // duplicates. The lookup below only tests membership, so duplicates do no harm.
                var companiesInRollup = rollupCompaniesInHierarchy.SelectMany(c => GetLeafCompaniesInHierarchy(server, companyDimName, c.Name, null))
                                                                       .ToList();

                var companyLookup = companiesInRollup.ToLookup(c => c.Name, c => true);

                // get the partner dimension name
                var partnerDimName = cubeConfig.GetDimension(companyDimName).GetMetadata<DimensionICElimsMetadata>().PartnerDimension;

                // get the rollup to leaf member mappings
                var rollupLeafMappings = GetEliminationCompanyLeafToRollupMappings(rollupCompaniesInHierarchy, server, companyDimName);

                // get the intercompany elimination rules
                var eliminationRules = await _ruleService.GetIntercoEliminationRulesForCube(cubeName, measureName);

                // sort the rules in descending order of evaluation for the rules to use to determine match candidates
                var rulesMatchSet = eliminationRules.ToDictionary(r => r.RuleConfigModel.RuleName, r => r);
                var rulesMatchSet_sorted = new List<string[]>();
                // Orders by the rule objects themselves, so the sequence follows their own
                // comparison, not the rule name.
                var keys = rulesMatchSet.Keys.OrderByDescending(k => rulesMatchSet[k]);
                foreach (var k in keys)
                {
                    // Each entry is a pair of rule name and description, in the shape the request
                    // template expects for RULE_EVALUATIONS.
                    rulesMatchSet_sorted.Add(new string[2] { k, rulesMatchSet[k].Description });
                }

                //analyze rules set to determine which extra intersection dimensions exist for each rule and where they are
                var dimensionNames = cubeConfig.Dimensions.Select(d => d.Name).ToList();
                // This is only a capacity hint. For example, 4 rules with an element count of 25
                // reserve room for 100 entries.
                var intersections = new Dictionary<string, IntercoRuleIntersectionMetadata>(eliminationRules.Count * specElemCount, _comparer);
                foreach (var rule in eliminationRules)
                {
                    var datasheet = new PlanningDatasheetModel(false);
                    rule.BuildVariables(datasheet, metadata.VariableStringBuilder);
                    rule.BuildAreas(datasheet, metadata.QueryStringBuilder);
                    datasheet.MetaData.RecomposePlanningDatasheetAreas();

                    // Areas-perspective variables are dropped. The remaining list is read by
                    // source member position below, so it must hold at least as many entries as
                    // the rule has source members.
                    var vars = datasheet.MetaData.PlanningDatasheetVariables.Where(v => v.VariableName.ToLower().EndsWith("_areasperspective") == false).ToList();

                    foreach (var filter in rule.RuleFilters)
                    {
                        var dimensionName = filter.DimensionOrHierarchyName;

                        // Filters on dimensions the cube does not have are skipped, because they
                        // cannot form an intersection.
                        if (!dimensionNames.Any(name => name.Equals(dimensionName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            continue;
                        }

                        // The pipes make the match a whole token. Statements are lowercased and
                        // stripped of spaces, so a filter on "Entity" looks for "|entity|".
                        var varName = '|' + dimensionName.ToLower() + '|';

                        for (var i = 0; i < rule.SourceMembers.Count; i++)
                        {
                            var name = rule.SourceMembers[i];
                            // vars[i] pairs with SourceMembers[i]. Fewer variables than source
                            // members throws ArgumentOutOfRangeException.
                            var v = vars[i];
                            var dim = v.PlanningDatasheetElements[0].PlanningDatasheetDimension;
                            var idm = dim.InScopeDimensionMap;
                            var hasMatch = false;

                            // process SeekAncestor variables first
                            var statement = (v.SeekAncestorCommand?.ToLower() ?? string.Empty).Replace(" ", string.Empty);
                            // SeekAncestor is tested first. The member name or the $HLEVEL /
                            // $PARENT tokens count as a match.
                            if (statement.Contains(varName))
                            {
                                if ((v.SeekAncestorName.Contains($"\"{name.ToLower()}\"", StringComparison.InvariantCultureIgnoreCase)
                                     || v.SeekAncestorName.Contains($"\"$HLEVEL\"", StringComparison.InvariantCultureIgnoreCase)
                                     || v.SeekAncestorName.Contains($"\"$PARENT\"", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    hasMatch = true;
                                }
                            }

                            // process PickArray variables second
                            statement = (v.PickArrayDescriptor?.ToLower() ?? string.Empty).Replace(" ", string.Empty);
                            // PickArray is only consulted when SeekAncestor gave no match, so one
                            // variable is never counted twice.
                            if (!hasMatch && statement.Contains(varName))
                            {
                                if (v.PickArrayValues.Select(pv => pv.Value).Contains(name, StringComparer.InvariantCultureIgnoreCase))
                                {
                                    hasMatch = true;
                                }
                            }

                            if (hasMatch)
                            {
                                // Entries are keyed by the variable's dimension, not by the
                                // filter's dimension name, so several filters on one dimension
                                // share an entry.
                                if (!intersections.ContainsKey(dim.DimensionName))
                                {
                                    // The first match seeds the universe from the in-scope map and
                                    // the overlay with this source member.
                                    intersections.Add(dim.DimensionName, new IntercoRuleIntersectionMetadata(dimensionName, idm.Select(e => e.Name).Distinct().ToList(), rule.DimensionMembershipMode, new List<string>(1) { name }, dim.DimensionAlias));
                                }
                                else
                                {
                                    var filterIntersection = intersections[dim.DimensionName];
                                    // Later matches widen the same entry. The overlay gains the
                                    // filter element, and the universe gains any in-scope names
                                    // not already present, compared with _comparer.
                                    filterIntersection.OverlaySourceMemberNames.AddDistinct(filter.ElementOrHierarchyName);
                                    foreach (var el in idm)
                                    {
                                        if (!filterIntersection.UniverseMemberNames.Any(n => _comparer.Equals(n, el.Name)))
                                        {
                                            filterIntersection.UniverseMemberNames.AddDistinct(el.Name);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A rule whose evaluation dimension collected an intersection uses that entry's
                // alias, falling back to the measure name. Any other rule asks the server for its
                // intersection metadata.
                var rulesMetadata = eliminationRules.Select(r => intersections.ContainsKey(r.EvaluationLevel.DimensionName)
                                                                     ? new IntercoRuleMetadata(r, intersections[r.EvaluationLevel.DimensionName].Alias ?? measureName,
                                                                                               r.EvaluationLevel.DimensionName, measureName, measureDimName, intersections[r.EvaluationLevel.DimensionName].Alias)
                                                                     : new IntercoRuleMetadata(r, server.GetRuleIntersectionMetadataFromPrimaryDimensionOrHierarchyName(cubeName, r.EvaluationLevel.DimensionName,
                                                                                                                                                                       measureDimName, measureName, r.SourceMembers,
                                                                                                                                                                       r.DimensionMembershipMode),
                                                                                               r.EvaluationLevel.DimensionName, measureName, measureDimName))
                                                    .ToDictionary(r => r.Rule.RuleConfigModel.RuleName, r => r, _comparer);

                // Server credentials are added after the rule list, so the template receives both
                // in one parameter set.
                var queryParams = new Dictionary<string, object>()
                {
                    { "RULE_EVALUATIONS", rulesMatchSet_sorted }
                };
                queryParams.AddRange(_miscUtils.GetValidRESTServerCredentialQueryParameters(metadata.TM1ServerName));

                // create the query string
                var queryString = await _apiTemplatingService.PrepareTemplatedStringAsync("~/AppServices/Core/Templates/RESTCore/RESTRuleEvaluationsRequest.json", queryParams);

                // invoke the SQL via the REST API to a call-response execute
                Dictionary<string, string> evaluations = null;
                try
                {
                    evaluations = server.GetExecutionAsResponseFromSQL("SYSTEM", "SYSTEM", queryString);
                }
                catch (TM1.REST.Client.Utils.Exceptions.TM1ODataException odex)
                {
                    // Only the "REST API Exception" code is turned into the generic message below.
                    // Any other OData error is rethrown as is.
                    if (string.Compare("REST API Exception", odex.ErrorCode, StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        throw odex;
                    }
                    "Unknown Error has occurred. Unable to execute this operation.".Error(_logger);
                    throw new Exception("Unable to retrieve interco plug-in intercompany balance reconciliation details from a long-running process in application core.");
                }

                // map the result to the exposed structure and set any values (post-MDX)
                result = _commonConversionTools.FromJsonString<List<IntercoBalanceReconciliationDto>>(evaluations["Document"]);
                foreach (var ev in result)
                {
                    // This gives a composite key of account, rule, company and partner joined by
                    // '|'. For example, "4000|R1|C01|C02".
                    ev.MatchData.MemberName = $"{ev.MatchData.AccountName}|{ev.MatchData.RuleName}|{ev.MatchData.CompanyName}|{ev.MatchData.PartnerCompanyName}";

                    // A company found in companiesInRollup takes its parent from the rollup list.
                    // Any other company came in as a partner and is resolved in the else branch.
                    if (companyLookup.Contains(ev.MatchData.CompanyName))
                    {
                        // FirstOrDefault returns the first rollup in hierarchy order, or null when
                        // none is found.
                        ev.MatchData.ParentCompanyName = rollupCompaniesInHierarchy.FirstOrDefault(companyInRollup => companiesInRollup.Any(companyInHierarchy => _comparer.Equals(companyInHierarchy.Name, ev.MatchData.CompanyName)))?.Name;
                    }
                    else // must have been a partner company as part of the match process from all companies in the cube
                    {
                        try
                        {
                            // The partner's rollup is preferred. When the partner resolves to
                            // nothing, the company's own rollup is used.
                            ev.MatchData.ParentCompanyName = rollupCompaniesInHierarchy.FirstOrDefault(companyInRollup => companiesInRollup.Any(companyInHierarchy => _comparer.Equals(companyInHierarchy.Name, ev.MatchData.PartnerCompanyName)))?.Name
                                                                                                                                     ?? rollupCompaniesInHierarchy.FirstOrDefault(companyInRollup => companiesInRollup.Any(companyInHierarchy => _comparer.Equals(companyInHierarchy.Name, ev.MatchData.CompanyName)))?.Name;
                        }
                        catch
                        {
                            throw new Exception("Found two rollup companies with the same name in the rollup hierarchy.");
                        }
                    }

                    try
                    {
                        // A rollup without a mapped elimination company is missing from this
                        // dictionary. The resulting KeyNotFoundException is reported as a rule
                        // configuration error below.
                        var eliminationCompany = companyEliminationMappings[ev.MatchData.ParentCompanyName];
                        ev.MatchData.EliminateUsingCompanyName = eliminationCompany.Name;
                        // Both the pre and post no-match results post to the elimination company.
                        ev.AmountsData.PreNoMatchResult.MemberName = eliminationCompany.Name;
                        ev.AmountsData.PostNoMatchResult.MemberName = eliminationCompany.Name;

                        var ruleMetadata = rulesMetadata[ev.MatchData.RuleName];

                        // First throws when the company is not a leaf under the top member, so
                        // only in-scope companies may appear as CompanyName.
                        ev.MetaData.CompanyDescription = leavesInHierarchy.First(c => _comparer.Equals(c.Name, ev.MatchData.CompanyName)).DisplayName;
                        ev.MetaData.PartnerCompanyDescription = partnerCompaniesInScope.SingleOrDefault(c => _comparer.Equals(c.Name, ev.MatchData.PartnerCompanyName))?.DisplayName ?? partnerCompaniesInScope.FirstOrDefault(c => _comparer.Equals(c.Name, ev.MatchData.PartnerCompanyName))?.DisplayName;
                        ev.MetaData.ParentCompanyDescription = rollupCompaniesInHierarchy.First(c => _comparer.Equals(c.Name, ev.MatchData.ParentCompanyName)).DisplayName;
                        ev.MetaData.EliminateUsingCompanyDescription = companyEliminationMappings[ev.MatchData.ParentCompanyName].DisplayName;
                        ev.MetaData.AdjustmentsSubsetName = ev.MatchData.AdjustmentsSubsetName;
                        // Every rule's adjustments dimension must have a subset entry, because
                        // GetICSubsetDefinitions covers every cube dimension.
                        ev.MetaData.AdjustmentsSubsetAlias = subsets[ruleMetadata.Rule.RuleConfigModel.AdjustmentsDimensionName].Alias;

                        // Only pairs whose leaves both sit under some rollup have an entry. A pair
                        // without one raises KeyNotFoundException, which is handled below.
                        var commonParents = commonEliminationParents[GetLookupKeyForEliminationCompanyMapping(ev.MatchData.CompanyName, ev.MatchData.PartnerCompanyName)];
                        ev.MatchData.CommonParentsToEliminateAt = commonParents.Select(mem => mem.Name).ToList();
                        ev.MetaData.CommonParentsToEliminateAtDescriptions = commonParents.Select(mem => mem.DisplayName).ToList();
                    }
                    catch (KeyNotFoundException kex)
                    {
                        // Any missing key in this block is reported as the rule not naming a
                        // company for the account, and the original exception is kept as the inner
                        // exception.
                        throw new Exception("Rule " + ev.MatchData.RuleName + " does not specify a " + companyDimName + " for " + metadata.BalancingDimension + " " + ev.MatchData.AccountName + ". " + kex.Message, kex);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to retrieve interco plug-in intercompany balance reconciliation details.");
                throw;
            }
            finally
            {
                // This runs on success and on failure, so the connection opened above never
                // outlives the call.
                OpenTM1InterfaceHelper.CloseConnectionIfOpen(server);
            }

            _logger.Log(LogLevel.Debug, $"Finish GetIntercompanyTransactions");
            return result;
        }

        private string GetMdxSetForSubset(string subsetKey, SoltaRoSubsetDto subsetValue)
        {
            // Both names are encoded from subsetKey.
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(subsetKey);
            var encodedSubsetName = RESTTools.EncodeBracketedObjectNameForMdx(subsetKey);
            // TM1SUBSETTOSET expands the named subset into a set, and DISTINCT drops repeated
            // members.
            return $"DISTINCT(TM1SUBSETTOSET([{encodedMemberName}].[{encodedSubsetName}], \"{subsetValue.Name}\"))";
        }

        private string GetMdxSetForElementList(string dimensionName, string hierarchyName, List<SoltaRoMemberDto> elements)
        {
            var encodedDimensionName = RESTTools.EncodeBracketedObjectNameForMdx(dimensionName);
            var encodedHierarchyName = RESTTools.EncodeBracketedObjectNameForMdx(hierarchyName);
            // An empty element list yields an empty set literal.
            return "{ " + string.Join(", ", elements.Select(element => $"[{encodedDimensionName}].[{encodedHierarchyName}].[{RESTTools.EncodeBracketedObjectNameForMdx(element.Name)}]")) + " }";
        }

        /// <summary>
        /// Maps each unordered pair of leaves to the rollups that contain both of them, returned in
        /// rollup hierarchy order.
        /// </summary>
        private Dictionary<string, List<SoltaRoMemberDto>> GetCommonEliminationCompanyParents(List<SoltaRoMemberDto> rollupCompaniesInHierarchy, List<SoltaRoMemberDto> leavesInHierarchy, IOLAPServerConnection server, string companyDimName)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve common parents between two elimination companies.");

            var companyDimMappingsLukaup = GetEliminationCompanyLeafToRollupMappings(rollupCompaniesInHierarchy, server, companyDimName);
            var leafCompanyNames = leavesInHierarchy.Select(leaf => leaf.Name).ToList();

            // we need to do for every pairing
            var cross = leafCompanyNames.SelectMany(companyA => leafCompanyNames, (companyA, companyB) => new Tuple<string, string>(companyA, companyB)).ToList();

            // Sized for every combination, though only about half survive. For example, 10 leaves
            // give 55 distinct keys.
            var result = new Dictionary<string, List<SoltaRoMemberDto>>(cross.Count, _comparer);

            foreach (var combination in cross)
            {
                var rndx = GetLookupKeyForEliminationCompanyMapping(combination.Item1, combination.Item2);

                // we don't need every permutation since A to B is the same as B to A
                if (!result.ContainsKey(rndx))
                {
                    // A leaf under no rollup has no mapping, so any pair containing it gets no
                    // entry at all.
                    var companyaExists = companyDimMappingsLukaup.TryGetValue(combination.Item1, out var companyALookup);
                    var companybExists = companyDimMappingsLukaup.TryGetValue(combination.Item2, out var companyBLookup);

                    if (companyaExists && companybExists)
                    {
                        // Intersect here uses the default string equality, so rollup names must
                        // match in case across both lists.
                        var commonParents = companyALookup.Intersect(companyBLookup).ToList();

                        // Filtering rollupCompaniesInHierarchy keeps hierarchy order and returns
                        // member objects carrying display names.
                        result[rndx] = rollupCompaniesInHierarchy.Where(company => commonParents.Any(parent => _comparer.Equals(parent, company.Name))).ToList();
                    }
                }
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {result.Count} common parent mappings between two elimination companies.");

            return result;
        }

        private string GetLookupKeyForEliminationCompanyMapping(string company, string partnerCompany)
        {
            // A to B gives the same key as B to A, so the names are ordered first
            if (string.Compare(company, partnerCompany, StringComparison.InvariantCultureIgnoreCase) <= 0)
            {
                // Company "A" with partner "B" gives "B::A", and company "B" with partner "A" also
                // gives "B::A". Equal names give "A::A".
                return $"{partnerCompany}::{company}";
            }
            else
            {
                return $"{company}::{partnerCompany}";
            }
        }

        /// <summary>
        /// Maps each leaf to every rollup above it, in the order the rollups are listed. A leaf
        /// under three rollups gets three names.
        /// </summary>
        private Dictionary<string, List<string>> GetEliminationCompanyLeafToRollupMappings(List<SoltaRoMemberDto> rollupCompaniesInHierarchy, IOLAPServerConnection server, string companyDimName)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve elimination company leaf to rollup mappings.");

            // use a lookup for case insensitive search
            var lookup = new Dictionary<string, List<string>>(_comparer);

            foreach (var rollupCompany in rollupCompaniesInHierarchy)
            {
                // This issues one server query per rollup, so cost grows with the number of
                // rollups.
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
        /// Maps a rollup name to its elimination company. Rollups whose attribute is missing or
        /// blank are left out of the result.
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
                    // The member is read with its attributes, so DisplayName is available to the
                    // description step.
                    var eliminationCompany = server.GetSingleOLAPDimensionMember(companyDimName, eliminationCompanyName, true, out _);

                    // validate that the elimination company mapping is a leaf.
                    if (eliminationCompany.Level == 0)
                    {
                        // Add throws when two rollups share a name under _comparer.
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

        private List<SoltaRoMemberDto> GetLeafCompaniesInHierarchy(IOLAPServerConnection server, string companyDimName, string intercoRollupMemberName, string alias)
        {
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(companyDimName);
            var encodedIntercoRollupMemberName = RESTTools.EncodeBracketedObjectNameForMdx(intercoRollupMemberName);
            // Drills down recursively and keeps level 0 only. If the starting member is itself a
            // leaf, the result is that member alone.
            var mdx = $"DISTINCT(TM1FILTERBYLEVEL( TM1DRILLDOWNMEMBER( {{ [{encodedMemberName}].[{encodedIntercoRollupMemberName}] }}, ALL, RECURSIVE ), 0))";

            return GetDimensionElementsFromMdx(server, companyDimName, mdx, alias);
        }

        private List<SoltaRoMemberDto> GetRollupCompaniesInHierarchy(IOLAPServerConnection server, string companyDimName, string intercoRollupMemberName, string alias)
        {
            var encodedMemberName = RESTTools.EncodeBracketedObjectNameForMdx(companyDimName);
            var encodedIntercoRollupMemberName = RESTTools.EncodeBracketedObjectNameForMdx(intercoRollupMemberName);
            // The result is the descendants of the top member with leaves removed, in hierarchy
            // order. The dimension name doubles as the hierarchy name.
            var mdx = $"FILTER( HIERARCHIZE( DESCENDANTS( [{encodedMemberName}].[{encodedMemberName}].[{encodedIntercoRollupMemberName}] ) ), NOT ISLEAF( [{encodedMemberName}].[{encodedMemberName}].CurrentMember))";

            return GetDimensionElementsFromMdx(server, companyDimName, mdx, alias);
        }

        private List<SoltaRoMemberDto> GetDimensionElementsFromMdx(IOLAPServerConnection server, string dimensionName, string mdx, string alias)
        {
            return server.GetOLAPDimensionMemberNames(dimensionName, alias, MemberFilterType.Expression, mdx, MemberSortType.None, true, true);
        }

        private List<SoltaRoMemberDto> GetPartnerCompaniesInHierarchy(IOLAPServerConnection server, string partnerCompanyDimName, List<SoltaRoMemberDto> leafCompanies, SoltaRoSubsetDto subset)
        {
            // Reads the whole subset, then keeps only names that are leaves under the top member.
            var partnerCompanies = server.GetOLAPDimensionMemberNames(partnerCompanyDimName, subset.Alias, MemberFilterType.Subset, subset.Name, MemberSortType.None, true, true);

            var result = partnerCompanies.Where(partnerCompany => leafCompanies.Any(leafCompany => _comparer.Equals(leafCompany.Name, partnerCompany.Name))).ToList();

            return result;
        }

        /// <summary>
        /// Only dimensions with MustMatch off get an entry. Callers must not expect one per
        /// dimension.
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
                    var aliasAttributeName = subset?.Alias;

                    // load the pregiven members to be used in the ignore match
                    var readParent = server.GetSingleOLAPDimensionMember(dimension.Name, meta.NoMatchReadParent, true, out var readParentIsLeaf);
                    var postMember = server.GetSingleOLAPDimensionMember(dimension.Name, meta.NoMatchPostMember, true, out var postMemberIsLeaf);

                    // load the descriptions into the retrieved members if an alias attribute is specified
                    if (!string.IsNullOrWhiteSpace(aliasAttributeName))
                    {
                        readParent.AttributeValues.TryGetValue(aliasAttributeName, out var readParentDescription);
                        // A missing or blank alias value falls back to the member name.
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

        private Dictionary<string, SoltaRoSubsetDto> GetICSubsetDefinitions(CubeModel cubeConfig, IOLAPServerConnection server)
        {
            _logger.Log(LogLevel.Debug, $"Retrieve intercompany subset settings.");

            // Every cube dimension must resolve to a subset, otherwise the whole call throws.
            var dimensions = cubeConfig.Dimensions.ToList();

            var result = new Dictionary<string, SoltaRoSubsetDto>(dimensions.Count, _comparer);

            foreach (var dimension in dimensions)
            {
                var attributes = server.GetOLAPMemberAttributeDefinitions(dimension.Name, false);
                var meta = dimension.GetMetadata<DimensionICElimsMetadata>();
                var jemeta = dimension.GetMetadata<DimensionJEMetadata>();

                // prefer the stored subset in the balancing dimension metadata
                SoltaRoSubsetDto subsetDef = null;
                // The interco metadata subset is tried first. The journal-entry subset with its
                // alias override is used only when that gives nothing.
                if (!string.IsNullOrWhiteSpace(meta.Subset))
                {
                    subsetDef = GetSubsetInfo(server, dimension.Name, dimension.Name, jemeta.Subset, meta.Subset, attributes);
                }
                // now try grabbing the subset from the journal entry subset metadata specification
                if (subsetDef == null && !string.IsNullOrWhiteSpace(jemeta.Subset))
                {
                    subsetDef = GetSubsetInfo(server, dimension.Name, dimension.Name, jemeta.Subset, jemeta.SubsetAliasOverride, attributes);
                }

                // No subset from either source is fatal, because later lookups index this
                // dictionary by dimension name.
                if (subsetDef == null)
                {
                    throw new SubsetDoesNotExistException(dimension.Name, meta.Subset ?? jemeta.Subset);
                }

                result.Add(dimension.Name, subsetDef);
            }

            _logger.Log(LogLevel.Debug, $"Finished retrieving {result.Count} intercompany subset settings.");

            return result;
        }

        private SoltaRoSubsetDto GetSubsetInfo(IOLAPServerConnection server, string dimensionName, string hierarchyName, string subsetName, string aliasOverride, List<SoltaRoMemberAttributeDto> elementAttributes)
        {
            var subset = server.GetSubsetForDimensionHierarchy(dimensionName, hierarchyName, subsetName);

            var result = new SoltaRoSubsetDto()
            {
                Name = subset.Name,
                Alias = subset.Alias,
                IsPrivate = subset.IsPrivate
            };

            // now is the time to use the override attribute name
            if (string.IsNullOrWhiteSpace(aliasOverride))
            {
                // Without an override, the subset's own alias is kept.
                return result;
            }

            var aliasAttribute = elementAttributes.FirstOrDefault(attribute => _comparer.Equals(attribute.Name, aliasOverride));

            // Only an attribute whose type is the default value replaces the alias. Unknown or
            // other-typed names leave it unchanged.
            if (aliasAttribute != null && aliasAttribute.AttributeType == default)
            {
                result.Alias = aliasAttribute.Name;
            }

            return result;
        }
    }
}
