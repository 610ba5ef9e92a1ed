/*
 * Gives query and mutation results fixed numeric codes: 0 for success, then a 100 range and a 200
 * range. The later names reuse earlier values, so QuerySucceeded equals Success, and a switch
 * cannot list both of them as cases.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum QueryCode
{
    Success = 0,
    Failure = 100,
    Timeout = 101,
    QueryInvalid = 102,
    MetadataStale = 103,
    ResourceNotRecognized = 104,
    ModelUnavailable = 105,
    QueryCancelled = 106,
    QueryInProgress = 107,
    QueryMalformed = 108,

    MutationInvalid = 202,
    DataStale = 203,
    AccessDenied = 204,
    AwaitingSubmission = 205,

    // The names the status polls compare with; the first ones stand for the codes above.
    QuerySucceeded = Success,
    QueryFailed = Failure,
    QueryTimeout = Timeout,
    QueryStale = MetadataStale,
    ResourceNotFound = ResourceNotRecognized,
    ModelInBadStateOrNotExists = ModelUnavailable,
    /// <summary>
    /// From 109 onward the codes have no earlier twin.
    /// </summary>
    QueryAwaitingResources = 109,
    QuerySucceededAfterRetries = 110,
    QuerySucceededButRequestQueueNotEmpty = 111,
    QuerySuccededWithIgnoredUserFilters = 112,
    QueryNotSupportedInPaging = 113,
    QueryTooBig = 114,
    WorkspaceClosedOrNotExists = 115,
    ResourceInBadState = 116
}
