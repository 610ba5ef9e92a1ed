using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Data;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Response parser to package the response from the server into a
    /// SoltaRo validate member result data transfer object.
    /// </summary>
    public class SoltaRoValidateMembersResponseParser : IResponseParser<List<SoltaRoValidateMemberResultDto>>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private SoltaRoValidateMembersResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public SoltaRoValidateMembersResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the list of
        /// <see cref="SoltaRoValidateMemberResultDto"/> contained in the serialized response.  This method
        /// will automatically validate the response message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The list of <see cref="SoltaRoValidateMemberResultDto"/> that was returned</returns>
        public async Task<List<SoltaRoValidateMemberResultDto>> ParseResponse(IRESTTaskResult result)
        {
            // If validation throws, that exception is not wrapped. Only a false result leads to
            // the ResponseParseException at the end.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo member validation json response.");
                    // The body must be a JSON array. A lone object fails here and is wrapped
                    // below. An empty body yields null rather than an empty list.
                    var responses = JsonConvert.DeserializeObject<List<SoltaRoValidateMemberResultDto>>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo member validation json response complete.");

                    return responses;
                }
                catch (Exception e)
                {
                    // Read and deserialization errors both surface as ResponseParseException.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            // Reached only when validation returned false.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
