/*
 * Answers journal queries for a cube. GetJournals checks the cube configuration against the OLAP
 * server and turns the caller's filters into legacy filters. It then reads raw entries through the
 * SQL metadata wrapper and passes them to PrepareEntries, which validates, wipes and enriches them
 * in a fixed order of stages on one shared result object. GetEntry is a thin wrapper that asks
 * GetJournals for a single entry number. GetAutoEntryNumber checks session elements against the
 * cube's source dimensions before producing an entry number. The two static-style filter helpers
 * either rewrite a filter's member names or reject unsupported filters before a query runs.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.BusinessLayer.Database.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.Toolkit.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core
{
    public partial class SoltaRoDataService : ISoltaRoDataService, IDisposable
    {
        /// <summary>
        /// Returns a clone of the filter, so the caller's instance is never changed. For
        /// MdxExpression filters it runs an OLAP expression search and merges the matching members
        /// into filteredMemberList, keyed by the filtered dimension. For DimensionMember filters it
        /// validates up to two member names in one server call. Each name is replaced by the
        /// validated name or alias, or by null when it is invalid. Every other filter type comes
        /// back unchanged.
        /// </summary>
        private static IJournalEntryFilter NormalizeFilterParameterForJournalsQuery(IJournalEntryFilter filter, CubeModel cubeConfig, IOLAPServerConnection server, bool validateAgainstSubset, bool showValidatedAsAlias, ref Dictionary<string, List<SoltaRoMemberDto>> filteredMemberList)
        {
            // The capacity is two because at most one request is built for each of the two filter
            // parameters.
            var memberValidationReqs = new List<SoltaRoValidateMemberQueryDto>(2);
            var cloneFilter = filter.Clone() as IJournalEntryFilter;

            if (filter.FilterType is JournalEntryFilterType.MdxExpression)
            {
                //Perform search on dimension (OLAP)
                var searchString = filter.FilterParameter1;
                var searchType = MemberFilterType.Expression;
                // FilterParameter1 holds the expression text here, and results are requested
                // unsorted.
                var returnedElements = server.GetOLAPDimensionMemberNames(filter.FilterOnObject, null, searchType, searchString, MemberSortType.None, true, false);

                if (returnedElements.Count > 0)
                {
                    // TryAdd fails when an earlier filter on the same dimension already added a
                    // list. The new members are then appended, and duplicates across the two
                    // searches are kept.
                    if (!filteredMemberList.TryAdd(filter.FilterOnObject, returnedElements))
                    {
                        filteredMemberList[filter.FilterOnObject].AddRange(returnedElements);
                    }
                }
            }

            // Only DimensionMember rewrites parameters; every other filter type comes
            // back as a plain clone.
            if (filter.FilterType is JournalEntryFilterType.DimensionMember)
            {
                //Validate!
                if (!string.IsNullOrWhiteSpace(filter.FilterParameter1))
                {
                    // The member name doubles as ReferenceId, so the request can be matched back
                    // to the parameter it came from.
                    memberValidationReqs.Add(new SoltaRoValidateMemberQueryDto()
                    {
                        DimensionName = filter.FilterOnObject,
                        MemberName = filter.FilterParameter1,
                        ReferenceId = filter.FilterParameter1,
                        SubsetName = null
                    });
                }

                if (!string.IsNullOrWhiteSpace(filter.FilterParameter2))
                {
                    memberValidationReqs.Add(new SoltaRoValidateMemberQueryDto()
                    {
                        DimensionName = filter.FilterOnObject,
                        MemberName = filter.FilterParameter2,
                        ReferenceId = filter.FilterParameter2,
                        SubsetName = null
                    });
                }

                // The call never creates missing members, so an unknown
                // name only produces an invalid result.
                var validationResults = server.ValidateOLAPMemberNames(memberValidationReqs, cubeConfig.Dimensions.ToList(), includeAttributesInOutput: false, validateAgainstSubset: validateAgainstSubset);
                // Results are read by position, which assumes one result per request in the same
                // order. The FilterParameter2 request, when present, is always the last one.
                var filterOneResult = !string.IsNullOrWhiteSpace(filter.FilterParameter1) ? validationResults[0] : null;
                // Worked example: if both parameters are set, Count is 2 and index 1 is read. If
                // only FilterParameter2 is set, Count is 1 and index 0 is read, which is its only
                // result.
                var filterTwoResult = !string.IsNullOrWhiteSpace(filter.FilterParameter2) ? validationResults[memberValidationReqs.Count - 1] : null;

                if (filterOneResult is not null)
                {
                    // showValidatedAsAlias selects the member's display name instead of its
                    // canonical name for the rewritten parameter.
                    var f1Name = showValidatedAsAlias ? filterOneResult.ValidatedMember.DisplayName : filterOneResult.ValidatedMember.Name;
                    // An invalid member clears the parameter to null instead of keeping the
                    // unresolved text, so both parameters may end up null when neither name
                    // validates.
                    cloneFilter.FilterParameter1 = filterOneResult.IsValid ? f1Name : null;
                }

                if (filterTwoResult is not null)
                {
                    var f2Name = showValidatedAsAlias ? filterTwoResult.ValidatedMember.DisplayName : filterTwoResult.ValidatedMember.Name;
                    cloneFilter.FilterParameter2 = filterTwoResult.IsValid ? f2Name : null;
                }
            }

            return cloneFilter;
        }

        /// <summary>
        /// Throws before any query runs. MdxExpression filters are rejected outright.
        /// DimensionMember filters need a dimension name that matches a cube dimension under
        /// _comparer, and at least one non-blank member name. Other filter types pass without
        /// checks.
        /// </summary>
        private void ValidateSupportedFilterForJournalHeadersQuery(IJournalEntryFilter filter, CubeModel cubeConfig)
        {
            if (filter.FilterType is JournalEntryFilterType.MdxExpression)
            {
                throw new NotSupportedException($"The following filter type is not supported in journal entry queries: {filter.FilterType}.");
            }

            if (filter.FilterType == JournalEntryFilterType.DimensionMember)
            {
                //Verify that this filter type has a filter on object/dimension selected first
                if (string.IsNullOrWhiteSpace(filter.FilterOnObject))
                {
                    throw new ArgumentException("The dimension element filter option requires a dimension name.");
                }

                //Verify that the dimension specified actually exists
                var dimensionList = cubeConfig.Dimensions;
                if (!dimensionList.Any(dimension => _comparer.Equals(dimension.Name, filter.FilterOnObject)))
                {
                    throw new DimensionDoesNotExistException($"The specified filter dimension '{filter.FilterOnObject}' doesn't exist in the cube '{cubeConfig.Name}'.");
                }

                //Also, one of the two filter member names must also be non-empty
                if (string.IsNullOrWhiteSpace(filter.FilterParameter1) && string.IsNullOrWhiteSpace(filter.FilterParameter2))
                {
                    throw new ArgumentException("The dimension element filter option requires at least one non-empty element name.");
                }
            }
        }

        public async Task<List<JournalEntryDto>> GetJournals(string cubeName, List<IJournalEntryFilter> filters, JournalEntrySortOption sort, JournalEntryPrepareOptions options)
        {
            var server = GetImpersonatingOrDefaultServer();
            // The cube configuration is loaded and verified against the server before filters are
            // mapped, because the mapping and every later stage read dimensions from it.
            var cubeConfig = await GetSoltaRoCube(cubeName);
            await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);

            //Groom and map filters to legacy filters
            var legacyFilters = GroomAndMapToLegacyFilters(cubeConfig, server, filters);

            //Get raw entries
            var rawEntries = _sqlMetadataWrapper.GetEntries(cubeName, legacyFilters, sort);

            //Prepare journal entries
            return this.PrepareEntries(cubeConfig, server, rawEntries, options).Entries;
        }

        /// <summary>
        /// Runs the stages in this order: load the raw entries, validate members, check structure
        /// and set display names, wipe invalid entries, then read cube values and attributes from
        /// OLAP. All stages share the one result object, and each can mark entries invalid. Only
        /// the first and last stages are given the server connection. The invalid-entry logging
        /// between stages runs only when Debug logging is enabled.
        /// </summary>
        private SoltaRoPrepareEntriesResult PrepareEntries(CubeModel cubeConfig, IOLAPServerConnection server, List<JournalEntryDto> rawEntries, JournalEntryPrepareOptions options)
        {
            //Drain all off as fast as possible
            var entries = new SoltaRoPrepareEntriesResult(_logger)
            {
                Options = options
            };

            //Turn everything into metadata types
            _logger.LogDebug("Prepare entries: initializing from source entries.");
            entries.FromEntries(rawEntries);
            _logger.LogDebug("Prepare entries: finished initializing from source entries.");

            //Members first
            _logger.LogDebug("Prepare entries: validating members.");
            entries.ValidateMembersInJournals(cubeConfig, server);

            // Any() stops at the first invalid entry, so the full Where/ToList scan runs only when
            // something is actually invalid.
            if (entries.Entries.Any(e => e.IsInvalid) && _logger.IsEnabled(LogLevel.Debug))
            {
                var invalidEntries = entries.Entries.Where(e => e.IsInvalid).ToList();

                _logger.LogInformation($"Prepare entries: {invalidEntries.Count} entries have one or more invalid members specified after member validation.");

                foreach (var entry in invalidEntries)
                {
                    _logger.LogInformation($"Prepare entries: '{entry.Descriptor?.EntryNumber}' invalid reason after member validation: {entry.IsInvalidReason}.");
                }
            }

            _logger.LogDebug("Prepare entries: finished validating members!");

            //Then validate the entry structure and update the member display names sequentially, since not doing so will result in bad
            //structure/invalid entries being checked against the OLAP server (extra load on the server/extended waits waiting for the other threads to finish)
            _logger.LogDebug("Prepare entries: updating display names and entry structure.");
            // Only the cube configuration is passed, so this stage works on member results already
            // gathered in the previous step.
            entries.ValidateStructureAndUpdateDisplayNames(cubeConfig);

            if (entries.Entries.Any(e => e.IsInvalid) && _logger.IsEnabled(LogLevel.Debug))
            {
                var invalidEntries = entries.Entries.Where(e => e.IsInvalid).ToList();

                _logger.LogInformation($"Prepare entries: {invalidEntries.Count} entries have one or more invalid members specified after updating display names.");

                foreach (var entry in invalidEntries)
                {
                    _logger.LogInformation($"Prepare entries: '{entry.Descriptor?.EntryNumber}' invalid reason after updating display names: {entry.IsInvalidReason}.");
                }
            }

            _logger.LogDebug("Prepare entries: finished updating display names and entry structure.");

            //Wipe data off invalid/unauthorized entries
            //NOTE: We want to do this as fast as possible, to avoid ruining entry data if there's an exception further below
            _logger.LogDebug("Prepare entries: wiping sensitive data from invalid or entries with no user access.");
            // Runs after both validation stages, so it sees every entry flagged by them and clears
            // data before the OLAP value stage can throw.
            entries.WipeSensitiveDataFromInvalidEntries();
            _logger.LogDebug("Prepare entries: finished wiping sensitive data from invalid or entries with no user access.");

            //Take MDX values - until now, we've been entirely disconnected from the OLAP server, which will allow processing (above) to be done quickly, and in parallel
            _logger.LogDebug("Prepare entries: updating with latest source cube values and attribute data.");
            entries.PopulateLatestPreAndPostAdjAmountsAndAttributeValues(cubeConfig, server);

            // A third check is needed because reading cube values and attributes can flag more
            // entries after the wipe stage has already run.
            if (entries.Entries.Any(e => e.IsInvalid) && _logger.IsEnabled(LogLevel.Debug))
            {
                var invalidEntries = entries.Entries.Where(e => e.IsInvalid).ToList();

                _logger.LogInformation($"Prepare entries: {invalidEntries.Count} entries are invalid after retrieving cube values and attribute data.");

                foreach (var entry in invalidEntries)
                {
                    _logger.LogInformation($"Prepare entries: '{entry.Descriptor?.EntryNumber}' invalid reason after retrieving cube values and attribute data: {entry.IsInvalidReason}.");
                }
            }
            
            _logger.LogDebug("Prepare entries: finished updating with latest source cube values and attribute data.");

            return entries;
        }

        /// <summary>
        /// Builds an equality filter on the entry number, sorted ascending, and reuses the full
        /// GetJournals path. Members are validated without the subset and with attributes, and
        /// entries are prepared for return and not for unpost.
        /// </summary>
        public async Task<JournalEntryDto> GetEntry(string cubeName, string entryNumber)
        {
            var filters = new List<IJournalEntryFilter>(1);
            var filter = new EntryNumberFilter() { FilterParameter1 = entryNumber, FilterOption = JournalEntryFilterOption.Equal };
            filters.Add(filter);

            var sort = new JournalEntrySortOption()
            {
                SortType = JournalEntrySortType.EntryNumberSort,
                SortAscending = true
            };

            var options = new JournalEntryPrepareOptions() {
                ValidateMembersAgainstSubset = false,
                IncludeAttributesInValidatedMembers = true,
                PrepareForReturn = true,
                PrepareForUnpost = false
            };

            var result = await GetJournals(cubeName, filters, sort, options);
            // A null or empty result gives null. If more than one entry matched, the first in
            // ascending entry-number order is returned.
            return result?.Count > 0 ? result[0] : null;
        }

        /// <summary>
        /// Validates the caller's session elements against the cube's source dimensions and
        /// delegates number generation to GetEntryAutoGeneratedNumber. prefixOnly is passed through
        /// unchanged.
        /// </summary>
        public async Task<string> GetAutoEntryNumber(string cubeName, List<SessionElement> sessionElements, bool prefixOnly = false)
        {
            var server = GetImpersonatingOrDefaultServer();
            var cubeConfig = await GetSoltaRoCube(cubeName);
            await VerifyCubeConfigurationAgainstOLAPServer(cubeConfig, server);

            var allEntryDimensions = cubeConfig.Dimensions.ToList();
            // Only dimensions marked as Source journal-entry dimensions take part in numbering, so
            // elements on any other dimension do not affect the generated number.
            var sourceDimensions = allEntryDimensions.Where(dimension => dimension.JEType == DimensionJournalEntryType.Source).ToList();

            // The precision comes from the cube's journal-entry metadata and is converted by
            // GeneralUtilities into the value the number generator uses.
            var precisionLength = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeConfig.GetMetadata<CubeJEMetadata>().JEPrecision);
            // ToDictionary throws ArgumentException if two session elements share a DimensionName.
            // With no comparer given, keys match by default string equality, which is
            // case-sensitive.
            var sessionElementsMasterList = sessionElements.ToDictionary((elem) => elem.DimensionName, (elem) => elem.ElementName);

            // A second dictionary with the same content is built here, so a duplicate dimension
            // name would already have thrown on the line above.
            ValidateSessionDimensionsInRequest(sourceDimensions, sessionElements.ToDictionary((elem) => elem.DimensionName, (elem) => elem.ElementName));

            // The validated member list, not the raw session names, is what feeds the number
            // generator together with the SQL metadata wrapper.
            var entryDimensionMemberList = ValidateMemberList(server, sourceDimensions, sessionElementsMasterList);
            return GetEntryAutoGeneratedNumber(_sqlMetadataWrapper, cubeConfig, sourceDimensions, entryDimensionMemberList, prefixOnly);
        }
    }
}
