using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Data;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Request parser to package the request for the member validation API endpoint.
    /// </summary>
    public class SoltaRoValidateMembersRequestParser : IRequestParser<List<SoltaRoValidateMemberQueryDto>, StringContent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public SoltaRoValidateMembersRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serializes the list of <see cref="SoltaRoValidateMemberQueryDto"/> into a serialized string
        /// to send to the API via a POST to the validate member endpoint.
        /// </summary>
        /// <param name="request">The list of validate member request Dto's that contains the data
        /// to send to the API.</param>
        /// <returns>A string content object containing the serialized version of the
        /// passed list of validate member request Dto's.</returns>
        public StringContent PackageRequest(List<SoltaRoValidateMemberQueryDto> request)
        {
            // Serialization failures are rethrown as RequestPackagingException with the cause kept
            // as the inner exception.
            try
            {
                _logger.LogDebug("Serializing list of SoltaRo Member validation requests to json string content.");
                // An empty list serializes to "[]" and a null list to "null". Both are sent
                // without complaint.
                var serializedRequest = JsonConvert.SerializeObject(request);
                _logger.LogDebug("Serializing list of SoltaRo Member validation requests complete.");

                // The list goes out as a single JSON array, one element per query, in list order.
                return new StringContent(serializedRequest);
            }
            catch (Exception e)
            {
                throw new RequestPackagingException(
                    "An error occurred while attempting to serialize the request.", e);
            }
        }
    }
}
