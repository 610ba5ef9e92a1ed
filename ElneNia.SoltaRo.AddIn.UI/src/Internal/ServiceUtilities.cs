/*
 * Static helpers that keep the add-in's local cache in step with the application server and wrap
 * single journal-entry calls. The first two methods read cache items marked dirty, query the
 * server in batches (unmapped member names for one cube, entry statuses grouped by cube) and write
 * clean replacements back into the cache. The other four each wrap one get, put, update or delete
 * of a single entry. Exceptions from the service calls are caught and reported through the out
 * errorMessage, which each method first sets to null.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.AddIn.Data.Cache;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.UI.Internal
{
    public static class ServiceUtilities
    {

        /// <summary>
        /// Collects every unmapped user-specified name from all of the cube's dimensions into a
        /// single validation request, then writes a clean mapping back for each usable result. If
        /// the cube is not cached, or nothing is unmapped, no server call is made and errorMessage
        /// stays null.
        /// </summary>
        public static void ValidateDirtyCachedElementMappings(IAppServerService service, string cubeName, Cache cache, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                List<SoltaRoValidateMemberQueryDto> dirtyElements = new List<SoltaRoValidateMemberQueryDto>();
                CubeDefinition cubeDefinition = cache.GetCubeDefinitionCache(cubeName);
                if (cubeDefinition != null)
                {
                    foreach (DimensionDefinition dimensionDef in cubeDefinition.CubeDimensions)
                    {
                        var mapCache = cubeDefinition.GetDimensionMappingCache(dimensionDef.Name);
                        List<string> unmappedUserSpecifiedNames = mapCache.GetUnmappedUserSpecifiedNames();
                        foreach (string unmappedName in unmappedUserSpecifiedNames)
                        {
                            // The raw name doubles as ReferenceId so each result can be matched to
                            // its cache key through OriginalReferenceId, even when the validated
                            // member carries a different name.
                            SoltaRoValidateMemberQueryDto memberQuery = new SoltaRoValidateMemberQueryDto()
                            {
                                DimensionName = dimensionDef.Name,
                                MemberName = unmappedName,
                                ReferenceId = unmappedName
                            };
                            dirtyElements.Add(memberQuery);
                        }
                    }
                }
                if (cubeDefinition != null && dirtyElements.Count > 0)
                {
                    // One call covers all dimensions, so results are matched by their own
                    // DimensionName and OriginalReferenceId rather than by position.
                    List<SoltaRoValidateMemberResultDto> memberValidation = service.ValidateSoltaRoMemberNames(cubeName, dirtyElements, false, true);
                    if (memberValidation != null)
                    {
                        foreach (SoltaRoValidateMemberResultDto validationResult in memberValidation)
                        {
                            // Results without a ValidatedMember are skipped, so those names stay
                            // unmapped and are sent again on the next call.
                            if (validationResult?.ValidatedMember != null)
                            {
                                ElementMapping elementMap = new ElementMapping()
                                {
                                    IsDirty = false,
                                    UserSpecifiedName = validationResult.OriginalReferenceId, // Directly set the UserSpecifiedName because we dont want to modify it in the cache.
                                    ElementExists = validationResult.IsValid,
                                    ElementValidForPosting = validationResult.IsValid,
                                    ElementValidForWrite = validationResult.IsValid
                                };
                                // A valid name maps to the server's member name; an invalid one
                                // maps to itself. For example, a valid "Cash" whose member is
                                // named "1000" gets RawElementName "1000", while an invalid "Csh"
                                // keeps "Csh" with all three validity flags false.
                                elementMap.RawElementName = validationResult.IsValid ? validationResult.ValidatedMember.Name : elementMap.UserSpecifiedName;
                                // The mapping is stored under the user-specified name, which is
                                // the same key the unmapped name was read from.
                                cubeDefinition.GetDimensionMappingCache(validationResult.DimensionName).PutMapping(elementMap.UserSpecifiedName, elementMap);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Works in two passes. First, for each cube that is in the cache, it sends one query
        /// listing that cube's dirty entry numbers and stores the returned descriptors as clean
        /// statuses. Second, it marks every status that is still dirty as clean, either as Unsaved
        /// or keeping the status it already had.
        /// </summary>
        public static void UpdateDirtyCachedEntriesStatus(IAppServerService service, Cache cache, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                // The same ascending entry-number sort is used for every per-cube query.
                var journalEntrySortOption = new JournalEntrySortOption()
                {
                    SortType = JournalEntrySortType.EntryNumberSort,
                    SortAscending = true
                };

                var dirtyEntries = cache.CachedEntryStatuses.GetDirtyEntryStatuses();
                // Groups dirty entries by cube. For example, entries 5 and 9 in cube A and entry 2
                // in cube B give A→[5, 9] and B→[2].
                var cubeEntryMap = new Dictionary<string, List<JournalEntryFilterDto>>();
                foreach (var entry in dirtyEntries)
                {
                    // These single-number filters only carry the ids; each cube's filters are
                    // merged into one EntryNumberList filter below.
                    var numberFilter = new JournalEntryFilterDto()
                    {
                        FilterType = JournalEntryFilterType.EntryNumber,
                        FilterOption = JournalEntryFilterOption.Equal,
                        FilterParameter1 = entry.Id
                    };
                    if (!cubeEntryMap.ContainsKey(entry.Cube))
                    {
                        cubeEntryMap.Add(entry.Cube, new List<JournalEntryFilterDto>());
                    }
                    cubeEntryMap[entry.Cube].Add(numberFilter);
                }

                var cubeEntryStatusMap = new Dictionary<string, List<JournalEntryDescriptorDto>>(cubeEntryMap.Count);
                foreach (var pair in cubeEntryMap)
                {
                    List<JournalEntryDescriptorDto> entryStatuses = new List<JournalEntryDescriptorDto>();
                    // A cube that is not cached gets an empty list and no server call, so its
                    // entries are left for the second pass.
                    if (cache.IsCubeInCache(pair.Key))
                    {
                        List<string> entryIds = pair.Value.Select(filter => filter.FilterParameter1).ToList();
                        // The list filter takes its ids as one JSON array string, e.g. ["5","9"]
                        // for cube A above.
                        var numberFilter = new JournalEntryFilterDto()
                        {
                            FilterType = JournalEntryFilterType.EntryNumberList,
                            FilterOption = JournalEntryFilterOption.Equal,
                            FilterParameter1 = Newtonsoft.Json.JsonConvert.SerializeObject(entryIds)
                        };
                        // A null result makes AddRange throw. The catch then reports that
                        // exception, and any later cubes are not queried.
                        var entryStatusResults = service.GetEntryDescriptors(pair.Key, new List<JournalEntryFilterDto>(1) { numberFilter }, journalEntrySortOption);
                        entryStatuses.AddRange(entryStatusResults);
                    }
                    cubeEntryStatusMap.Add(pair.Key, entryStatuses);
                }

                foreach (var pair in cubeEntryStatusMap)
                {
                    foreach (var entryStatus in pair.Value)
                    {
                        // Server values replace the cached ones. The entry is stored under the
                        // cube and the server's EntryNumber, so a dirty status with that same Id
                        // is overwritten with IsDirty false.
                        EntryStatus entryStatusToUpdate = new EntryStatus()
                        {
                            IsDirty = false,
                            Cube = pair.Key,
                            Id = entryStatus.EntryNumber,
                            StatusId = (int)entryStatus.Status,
                            StatusDescr = GeneralUtilities.GetEntryStatusDescriptionFromValue(entryStatus.Status),
                            LastUpdatedBy = entryStatus.LastAuthor,
                            LastUpdatedDate = entryStatus.LastUpdated,
                            FailReadReason = null
                        };
                        cache.CachedEntryStatuses.PutEntryStatus(pair.Key, entryStatus.EntryNumber, entryStatusToUpdate);
                    }
                }

                //Now insert the new entries
                var newEntries = cache.CachedEntryStatuses.GetDirtyEntryStatuses();
                foreach (var newEntry in newEntries)
                {
                    // An entry with no status description becomes Unsaved and loses any
                    // FailReadReason. Otherwise its existing status and reason are kept and it is
                    // only marked clean.
                    EntryStatus previouslyUnsavedEntryUpdate = new EntryStatus()
                    {
                        IsDirty = false,
                        Cube = newEntry.Cube,
                        Id = newEntry.Id,
                        StatusId = string.IsNullOrWhiteSpace(newEntry.StatusDescr) ? (int)JournalEntryStatus.Unsaved : newEntry.StatusId,
                        StatusDescr = string.IsNullOrWhiteSpace(newEntry.StatusDescr) ? "Unsaved" : newEntry.StatusDescr,
                        LastUpdatedBy = newEntry.LastUpdatedBy,
                        LastUpdatedDate = newEntry.LastUpdatedDate,
                        FailReadReason = string.IsNullOrWhiteSpace(newEntry.StatusDescr) ? null : newEntry.FailReadReason
                    };
                    // A cube that is not cached sets the reason even when a status was kept.
                    if (!cache.IsCubeInCache(previouslyUnsavedEntryUpdate.Cube))
                    {
                        previouslyUnsavedEntryUpdate.FailReadReason = "Invalid SoltaRo cube."; //forcefully set the error message. you must save it again
                    }
                    cache.CachedEntryStatuses.PutEntryStatus(previouslyUnsavedEntryUpdate.Cube, previouslyUnsavedEntryUpdate.Id, previouslyUnsavedEntryUpdate);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

        }

        /// <summary>
        /// Fetches one entry by number. Zero matches and several matches both return null with the
        /// count message; for example, a number that matches two entries gives the same result as a
        /// missing one.
        /// </summary>
        public static JournalEntryDto GetSingleJeFromWebService(IAppServerService service, string cubeName, string entryNumber, out string errorMessage)
        {
            errorMessage = null;
            List<JournalEntryDto> journalEntries = new List<JournalEntryDto>();
            try
            {
                List<JournalEntryFilterDto> filterDtos = new List<JournalEntryFilterDto>(1);
                JournalEntryFilterDto numberFilterDto = new JournalEntryFilterDto()
                {
                    FilterType = JournalEntryFilterType.EntryNumber,
                    FilterOption = JournalEntryFilterOption.Equal,
                    FilterParameter1 = entryNumber,
                };
                filterDtos.Add(numberFilterDto);
                JournalEntrySortOption sortOptionDto = new JournalEntrySortOption()
                {
                    SortType = JournalEntrySortType.EntryNumberSort,
                    SortAscending = true
                };
                journalEntries = service.GetEntries(cubeName, filterDtos, sortOptionDto);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // A service failure leaves the list empty (null when the server refuses the query), so
            // this check also replaces the exception message with the count message.
            if(journalEntries?.Count != 1)
            {
                errorMessage = $"Expected only 1 entry to be returned.";
                return null;
            }
            return journalEntries[0];
        }

        /// <summary>
        /// Returns whatever PutEntry returns. If the call throws, it returns null and the exception
        /// message.
        /// </summary>
        public static JournalEntryDto SaveEntryToWebService(IAppServerService service, string cubeName, JournalEntryDto entryToSave, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                return service.PutEntry(cubeName, entryToSave);
            }
            catch(Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Sends one action for one entry, together with the session elements. It returns true only
        /// when exactly one result comes back and that result's UpdateErrorMessage is null or
        /// empty.
        /// </summary>
        public static bool UpdateEntryViaWebService(IAppServerService service, string cubeName, Dictionary<string, string> sessionElements, JournalEntryAction updateAction, string entryNumber, out string errorMessage)
        {
            JournalEntriesUpdateRequestDto updateRequest = new JournalEntriesUpdateRequestDto()
            {
                SessionElements = sessionElements,
                EntryActions = new Dictionary<string, JournalEntryAction>(1)
                {
                    { entryNumber, updateAction }
                }
            };

            errorMessage = null;
            List<JournalEntryUpdateResultDto> updateResults = new List<JournalEntryUpdateResultDto>();
            try
            {
                updateResults = service.UpdateEntries(cubeName, updateRequest);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // After an exception the list is still empty, so this returns false with the exception
            // message. A null or wrong-sized result without an exception returns false with
            // errorMessage null.
            if (updateResults == null || updateResults.Count != 1)
            {
                return false;
            }
            // The result's own message replaces errorMessage, and an empty string counts as
            // success.
            errorMessage = updateResults[0].UpdateErrorMessage;
            return string.IsNullOrEmpty(errorMessage);
        }

        /// <summary>
        /// Success means only that DeleteEntry did not throw; nothing returned by the server is
        /// checked.
        /// </summary>
        public static bool DeleteEntryViaWebService(IAppServerService service, string cubeName, string entryNumber, out string errorMessage)
        {
            errorMessage = null;
            bool successfulDelete = false;
            try
            {
                service.DeleteEntry(cubeName, entryNumber);
                successfulDelete = true;
            }
            catch(Exception ex)
            {
                errorMessage = ex.Message;
            }
            return successfulDelete;
        }

    }

}
