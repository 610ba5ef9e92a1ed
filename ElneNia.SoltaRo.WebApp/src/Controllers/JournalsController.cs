/*
 * Exposes journal-entry operations on a named cube over HTTP: two queries (entry headers or full
 * entries), saving one entry, applying a batch of entry actions, and deleting one entry. Every
 * action follows the same path: it decodes the cube name from the route, logs, fills the injected
 * user session from the caller's claims, then calls ISoltaRoDataService inside a try block. The
 * catch blocks turn known exception types into 404 or 400 responses and anything else into 500.
 * Both query actions use the same two helpers to turn the request body into filter and sort
 * objects. Delete reuses the batch-update call with a single Delete action.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.AppServer.Controllers;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.WebApp.Controllers
{
    /// <summary>
    /// The route prefix and the Authorize attribute apply to every action below, so each endpoint
    /// path starts with soltaro/journals and requires an authenticated caller before the action
    /// body runs.
    /// </summary>
    [ApiController]
    [Route("soltaro/journals")]
    [Authorize]
    public class JournalsController : ControllerBase
    {
        /// <summary>
        /// The logger's category type is DataController, not this class, so these log lines are
        /// grouped under that category.
        /// </summary>
        private readonly ILogger<DataController> _logger;
        private readonly ISoltaRoDataService _soltaRoDataService;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// A per-request session object that each action fills from the caller's claims before any
        /// call to the data service.
        /// </summary>
        private readonly IUserSession _userSession;

        /// <summary>
        /// All four dependencies come from dependency injection and are stored as given, without
        /// null checks.
        /// </summary>
        public JournalsController(ILogger<DataController> logger,
            ISoltaRoDataService soltaRoDataService,
            IAuthenticationService authenticationService,
            IUserSession userSession)
        {
            _logger = logger;
            _soltaRoDataService = soltaRoDataService;
            _authenticationService = authenticationService;
            _userSession = userSession;
        }

        /// <summary>
        /// This is a POST rather than a GET because the filter list and sort option travel in the
        /// request body. It returns headers (descriptors) only, not full entries.
        /// </summary>
        [HttpPost("cubes/{cubeName}/query/descriptors")]
        [ProducesResponseType(typeof(List<JournalEntryDescriptorDto>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<List<JournalEntryDescriptorDto>>> RunJournalDescriptorsQuery ([FromRoute] string cubeName,
            [FromBody] JournalEntryQueryDto journalsQuery)
        {
            // Route values can arrive encoded, so the decoded name is the one used in log text,
            // error messages and the service call.
            string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);

            _logger.LogDebug($"Retrieving SoltaRo Cube '{decodedCubeName}' journal entry headers " +
                $"based on {journalsQuery.Filters.Count} query params.");

            //Make sure we have a valid user session
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);

            // Catch order matters. The specific not-found exceptions must come before the filtered
            // and general handlers, or they would be reported as 400 or 500 instead of 404.
            try
            {
                // The filters keep the order of journalsQuery.Filters, and the sort option is
                // built from journalsQuery.SortOption. A null SortOption throws a
                // NullReferenceException inside this try, so it reaches the general handler as a
                // 500.
                List<IJournalEntryFilter> journalEntryFilters = GetJournalsQueryFilters(journalsQuery);
                JournalEntrySortOption sortOption = GetJournalsQuerySortOption(journalsQuery);

                List<JournalEntryDescriptorDto> retrievedJournalEntries =
                    await _soltaRoDataService.GetJournalDescriptors(decodedCubeName, journalEntryFilters, sortOption);

                _logger.LogDebug($"Finished retrieving {retrievedJournalEntries.Count} SoltaRo " +
                    $"Cube '{decodedCubeName}' journal entry headers.");

                // An empty result list is still returned as 200 with an empty array, not as 404.
                return Ok(retrievedJournalEntries);
            }
            catch (CubeDoesNotExistException)
            {
                // Only the cube name is known here, so it is written into both the log line and
                // the 404 body.
                _logger.LogError("The cube '" + decodedCubeName + "' could not be found. Either it does " +
                    "not exist or it is not configured in SoltaRo.");
                return NotFound("The specified cube either does not exist or is not configured in SoltaRo: '" + decodedCubeName + "'.");
            }
            catch (DimensionDoesNotExistException ex)
            {
                _logger.LogError(ex, "The specified dimension could not be found. Either it does not exist " +
                    "or it is not configured in SoltaRo.");
                // The response does not name the missing dimension. Only the logged exception
                // carries that detail.
                return NotFound($"A specified filter dimension either does not exist or is not configured in SoltaRo.");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                // The exception filter also catches subclasses such as ArgumentNullException and
                // ArgumentOutOfRangeException, because they derive from ArgumentException. All of
                // them become a 400.
                _logger.LogError(ex, "Encountered an error retrieving SoltaRo journal entry headers " +
                    $"for cube '{decodedCubeName}' because one or more filter parameters is invalid.");
                return BadRequest($"Failed to retrieve SoltaRo cube '{decodedCubeName}' journal entry headers because one or more filter parameters is invalid: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Encountered an error retrieving SoltaRo journal entry headers " +
                    $"for cube '{decodedCubeName}'.");
                // Any other exception becomes a 500, and its message is copied into the response
                // body.
                return StatusCode(500, $"Failed to retrieve SoltaRo cube '{decodedCubeName}' journal entry headers: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies only SortType and SortAscending from the DTO into the domain sort option. Every
        /// other field is ignored.
        /// </summary>
        private JournalEntrySortOption GetJournalsQuerySortOption(JournalEntryQueryDto journalsQuery)
        {
            return new JournalEntrySortOption
            {
                SortType = journalsQuery.SortOption.SortType,
                SortAscending = journalsQuery.SortOption.SortAscending,
            };
        }

        /// <summary>
        /// Turns each filter DTO into a concrete IJournalEntryFilter chosen by its FilterType. The
        /// list is pre-sized to the input count and keeps input order, so one DTO always yields
        /// exactly one filter.
        /// </summary>
        private List<IJournalEntryFilter> GetJournalsQueryFilters(JournalEntryQueryDto journalsQuery)
        {
            List<IJournalEntryFilter> retVal = new List<IJournalEntryFilter>(journalsQuery.Filters.Count);

            foreach (JournalEntryFilterDto currFilterDto in journalsQuery.Filters)
            {
                IJournalEntryFilter newFilter;

                // Only the DimensionMember, DimensionSubset and MdxExpression cases copy
                // FilterDimension into FilterOnObject. For the other types, any FilterDimension
                // sent by the client is dropped.
                switch (currFilterDto.FilterType)
                {
                    case JournalEntryFilterType.AuthorId:
                        newFilter = new AuthorIdFilter();
                        break;
                    case JournalEntryFilterType.DimensionMember:
                        newFilter = new DimensionMemberFilter { FilterOnObject = currFilterDto.FilterDimension };
                        break;
                    case JournalEntryFilterType.DimensionSubset:
                        newFilter = new DimensionSubsetFilter { FilterOnObject = currFilterDto.FilterDimension };
                        break;
                    case JournalEntryFilterType.EntryDescription:
                        newFilter = new EntryDescriptionFilter();
                        break;
                    case JournalEntryFilterType.EntryLineComment:
                        newFilter = new EntryLineCommentFilter();
                        break;
                    case JournalEntryFilterType.EntryStatus:
                        newFilter = new EntryStatusFilter();
                        break;
                    case JournalEntryFilterType.Group:
                        newFilter = new GroupFilter();
                        break;
                    case JournalEntryFilterType.LastUpdated:
                        newFilter = new LastUpdatedFilter();
                        break;
                    case JournalEntryFilterType.MdxExpression:
                        newFilter = new MdxExpressionFilter { FilterOnObject = currFilterDto.FilterDimension };
                        break;
                    case JournalEntryFilterType.EntryNumberList:
                        newFilter = new EntryNumberListFilter();
                        break;
                    // Any FilterType not named above becomes an EntryNumberFilter. A new enum
                    // member added without its own case is therefore treated as entry-number
                    // filtering instead of being rejected.
                    default:
                        newFilter = new EntryNumberFilter();
                        break;
                }

                // These three values are copied for every filter type after the switch. How
                // FilterOption and the two parameters are read is left to each concrete filter
                // class.
                newFilter.FilterOption = currFilterDto.FilterOption;
                newFilter.FilterParameter1 = currFilterDto.FilterParameter1;
                newFilter.FilterParameter2 = currFilterDto.FilterParameter2;

                retVal.Add(newFilter);
            }

            return retVal;
        }

        /// <summary>
        /// Same request shape and error mapping as RunJournalDescriptorsQuery, but it returns full
        /// entries and passes a fixed set of prepare options to the service.
        /// </summary>
        [HttpPost("cubes/{cubeName}/query/entries")]
        [ProducesResponseType(typeof(List<JournalEntryDto>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<List<JournalEntryDto>>> RunJournalsQuery ([FromRoute] string cubeName,
            [FromBody] JournalEntryQueryDto journalsQuery)
        {
            string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);

            // journalsQuery.Filters.Count is read here, before the try block.
            _logger.LogDebug($"Retrieving SoltaRo Cube '{decodedCubeName}' journal entries based on {journalsQuery.Filters.Count} query params.");

            //Make sure we have a valid user session
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);

            try
            {
                List<IJournalEntryFilter> journalEntryFilters = GetJournalsQueryFilters(journalsQuery);
                JournalEntrySortOption sortOption = GetJournalsQuerySortOption(journalsQuery);

                //We need to include the attributes on the validated members since we are using this list of members to
                //populate the entry in Power Pro
                JournalEntryPrepareOptions prepareOptions = new JournalEntryPrepareOptions
                {
                    IncludeAttributesInValidatedMembers = true,
                    PrepareForReturn = true,
                    PrepareForUnpost = false,
                    ValidateMembersAgainstSubset = true,
                };

                // The prepare options are fixed in code and cannot be set by the client. They
                // include attributes on validated members, prepare for return but not for unpost,
                // and validate members against the subset.
                List<JournalEntryDto> retrievedJournalEntries =
                    await _soltaRoDataService.GetJournals(decodedCubeName, journalEntryFilters, sortOption, prepareOptions);

                _logger.LogDebug($"Finished retrieving {retrievedJournalEntries.Count} SoltaRo Cube '{decodedCubeName}' journal entries.");

                // Returns 200 with the prepared entries. As with the descriptors query, no match
                // gives an empty list.
                return Ok(retrievedJournalEntries);
            }
            catch (CubeDoesNotExistException)
            {
                _logger.LogError("The cube '" + decodedCubeName + "' could not be found. Either it does " +
                    "not exist or it is not configured in SoltaRo.");
                return NotFound("The specified cube either does not exist or is not configured in SoltaRo: '" + decodedCubeName + "'.");
            }
            catch (DimensionDoesNotExistException ex)
            {
                _logger.LogError(ex, "The specified dimension could not be found. Either it does not exist " +
                    "or it is not configured in SoltaRo.");
                return NotFound($"A specified filter dimension either does not exist or is not configured in SoltaRo.");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                _logger.LogError(ex, "Encountered an error retrieving SoltaRo journal entry headers " +
                    $"for cube '{decodedCubeName}' because one or more filter parameters is invalid.");
                return BadRequest($"Failed to retrieve SoltaRo cube '{decodedCubeName}' journal entry headers because one or more filter parameters is invalid: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Encountered an error retrieving SoltaRo journal entry headers " +
                    $"for cube '{decodedCubeName}'.");
                return StatusCode(500, $"Failed to retrieve SoltaRo cube '{decodedCubeName}' journal entry headers: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves one entry as sent in the body and returns the entry that the service hands back,
        /// which may differ from the input.
        /// </summary>
        [HttpPost("cubes/{cubeName}/saveentry")]
        [ProducesResponseType(typeof(JournalEntryDto), 200)]
        [ProducesResponseType(typeof(JournalEntryDto), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<JournalEntryDto>> SaveEntry ([FromRoute] string cubeName,
            [FromBody] JournalEntryDto entryToSave)
        {
            string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
            // The entry number is used only in log and error text. If Descriptor is null it
            // becomes null, and the interpolated messages show it as empty, for example "journal
            // entry ''".
            string? entryNumber = entryToSave.Descriptor?.EntryNumber;

            _logger.LogDebug($"Saving SoltaRo Cube '{decodedCubeName}' journal entry '{entryNumber}'.");

            //Make sure we have a valid user session
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);

            try
            {
                // The decoded cube name and the body DTO are passed through unchanged. Any
                // validation happens inside the service.
                JournalEntryDto savedEntry =
                    await _soltaRoDataService.SaveEntry(decodedCubeName, entryToSave);

                _logger.LogDebug($"Finished saving SoltaRo Cube '{decodedCubeName}' journal entry '{entryNumber}'.");

                // Success always returns 200 through Ok, whether the service created or updated
                // the entry.
                return Ok(savedEntry);
            }
            catch (EntryNotFoundException)
            {
                // EntryNotFoundException is caught before the cube and dimension handlers, so a
                // missing entry gives its own 404 that names the entry number.
                _logger.LogError($"The journal entry '{entryNumber}' for cube '{decodedCubeName}' " +
                    "could not be found. Either it does not exist or it is not configured in SoltaRo.");
                return NotFound($"The specified journal entry does not exist in cube '{decodedCubeName}': '{entryNumber}'.");
            }
            catch (CubeDoesNotExistException)
            {
                _logger.LogError("The cube '" + decodedCubeName + "' could not be found. Either it does " +
                    "not exist or it is not configured in SoltaRo.");
                return NotFound("The specified cube either does not exist or is not configured in SoltaRo: '" + decodedCubeName + "'.");
            }
            catch (DimensionDoesNotExistException ex)
            {
                _logger.LogError(ex, "The specified dimension could not be found. Either it does not exist " +
                    "or it is not configured in SoltaRo.");
                // The dimension text here says "session dimension", unlike the "filter dimension"
                // wording in the query actions.
                return NotFound($"A specified session dimension either does not exist or is not configured in SoltaRo.");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                _logger.LogError(ex, $"Encountered an error saving SoltaRo journal entry '{entryNumber}' " +
                    $"for cube '{decodedCubeName}' because one or more parameters is invalid.");
                return BadRequest($"Failed to save SoltaRo cube '{decodedCubeName}' journal entry '{entryNumber}' because one or more parameters is invalid: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Encountered an error saving SoltaRo journal entry '{entryNumber}' " +
                    $"for cube '{decodedCubeName}'.");
                return StatusCode(500, $"Failed to save SoltaRo cube '{decodedCubeName}' journal entry '{entryNumber}': {ex.Message}");
            }
        }

        /// <summary>
        /// Applies several entry actions in one call. EntryActions is keyed by entry number, as
        /// DeleteExistingEntry's Add(entryNumber, action) shows.
        /// </summary>
        [HttpPost("cubes/{cubeName}/batchupdate")]
        [ProducesResponseType(typeof(List<JournalEntryUpdateResultDto>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<List<JournalEntryUpdateResultDto>>> UpdateEntries ([FromRoute] string cubeName,
            [FromBody] JournalEntriesUpdateRequestDto updateRequest)
        {
            string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);

            // The action count is read from updateRequest.EntryActions before the try block.
            _logger.LogDebug($"Updating SoltaRo Cube '{decodedCubeName}' journal entries: {updateRequest.EntryActions.Count}.");

            //Make sure we have a valid user session
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);

            try
            {
                // The service returns one result object per processed entry. DeleteExistingEntry
                // reads a boolean UpdateResult on each, so success or failure for an entry is
                // reported in the list rather than by an exception.
                List<JournalEntryUpdateResultDto> updateResults =
                    await _soltaRoDataService.UpdateEntries(decodedCubeName, updateRequest);

                _logger.LogDebug($"Finished updating SoltaRo Cube '" + decodedCubeName + "' journal entries.");

                // A 200 here does not mean every action succeeded. Callers must check each result.
                return Ok(updateResults);
            }
            catch (CubeDoesNotExistException)
            {
                // Only a missing cube has its own 404 in this action. EntryNotFoundException and
                // DimensionDoesNotExistException have no handlers here, so they reach the general
                // handler as a 500 unless they derive from ArgumentException or
                // NotSupportedException.
                _logger.LogError("The cube '" + decodedCubeName + "' could not be found. Either it does " +
                    "not exist or it is not configured in SoltaRo.");
                return NotFound("The specified cube either does not exist or is not configured in SoltaRo: '" + decodedCubeName + "'.");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                _logger.LogError(ex, "Encountered an error updating SoltaRo journal entries " +
                    $"for cube '" + decodedCubeName + "' because one or more parameters is invalid.");
                return BadRequest($"Failed to save SoltaRo cube '{decodedCubeName}' journal entries because one or more parameters is invalid: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Encountered an error updating SoltaRo journal entries " +
                    $"for cube '" + decodedCubeName + "'.");
                return StatusCode(500, $"Failed to update SoltaRo cube '{decodedCubeName}' journal entries: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes one entry named in the route. On success it returns 204 with no body, even
        /// though JournalEntryDto is listed as the response type.
        /// </summary>
        [HttpDelete("cubes/{cubeName}/entries/{entryNumber}")]
        [ProducesResponseType(typeof(JournalEntryDto), 204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<JournalEntryDto>> DeleteExistingEntry ([FromRoute] string cubeName,
            [FromRoute] string entryNumber)
        {
            string decodedCubeName = ControllerUtils.DecodeRouteParameterValue(cubeName);
            // The entry number is a route segment too, so it is decoded the same way as the cube
            // name before being used as the dictionary key.
            string decodedEntryNumber = ControllerUtils.DecodeRouteParameterValue(entryNumber);

            _logger.LogDebug($"Deleting SoltaRo Cube '{decodedCubeName}' journal entry '{decodedEntryNumber}'.");

            //Make sure we have a valid user session
            await ApiUtils.PopulateUserSessionFromApiCall(User, _userSession);

            try
            {
                // Builds a one-item batch request so the delete runs through the same
                // UpdateEntries path as batch updates. EntryActions must already exist after
                // construction, since Add is called on it directly.
                JournalEntriesUpdateRequestDto deleteRequest = new JournalEntriesUpdateRequestDto();
                deleteRequest.EntryActions.Add(decodedEntryNumber, JournalEntryAction.Delete);

                List<JournalEntryUpdateResultDto> updateResults =
                    await _soltaRoDataService.UpdateEntries(decodedCubeName, deleteRequest);

                // Success needs exactly one result and that result's UpdateResult to be true. For
                // example, zero results, two results, or one result with UpdateResult false all
                // lead to the 400 branch.
                if (updateResults.Count == 1 && updateResults[0].UpdateResult)
                {
                    _logger.LogDebug($"Deleting SoltaRo Cube '{decodedCubeName}' journal entry '{decodedEntryNumber}' completed successfully.");
                    return NoContent();
                }
                else
                {
                    // Every failed case is reported with the same posted/unposted reason, and
                    // nothing is logged on this path.
                    return BadRequest($"The specified entry '{decodedEntryNumber}' for cube '{decodedCubeName}' could not be deleted because it is already in a posted/unposted state.");
                }
            }
            catch (EntryNotFoundException)
            {
                // A missing entry raised by the service during the delete is reported as a 404
                // that names both the cube and the decoded entry number.
                _logger.LogError($"The journal entry '{decodedEntryNumber}' for cube '{decodedCubeName}' " +
                    "could not be found. Either it does not exist or it is not configured in SoltaRo.");
                return NotFound($"The specified journal entry does not exist in cube '{decodedCubeName}': '{decodedEntryNumber}'.");
            }
            catch (CubeDoesNotExistException)
            {
                _logger.LogError("The cube '" + decodedCubeName + "' could not be found. Either it does " +
                    "not exist or it is not configured in SoltaRo.");
                return NotFound("The specified cube either does not exist or is not configured in SoltaRo: '" + decodedCubeName + "'.");
            }
            catch (DimensionDoesNotExistException ex)
            {
                _logger.LogError(ex, "The specified dimension could not be found. Either it does not exist " +
                    "or it is not configured in SoltaRo.");
                // As in SaveEntry, a missing dimension gives a 404 with the "session dimension"
                // wording and no dimension name.
                return NotFound($"A specified session dimension either does not exist or is not configured in SoltaRo.");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                _logger.LogError(ex, $"Encountered an error deleting SoltaRo journal entry '{decodedEntryNumber}' " +
                    $"for cube '{decodedCubeName}' because one or more parameters is invalid.");
                return BadRequest($"Failed to delete SoltaRo cube '{decodedCubeName}' journal entry '{decodedEntryNumber}' because one or more parameters is invalid: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Encountered an error deleting SoltaRo journal entry '{decodedEntryNumber}' " +
                    $"for cube '{decodedCubeName}'.");
                return StatusCode(500, $"Failed to delete SoltaRo cube '{decodedCubeName}' journal entry '{decodedEntryNumber}': {ex.Message}");
            }
        }
    }
}
