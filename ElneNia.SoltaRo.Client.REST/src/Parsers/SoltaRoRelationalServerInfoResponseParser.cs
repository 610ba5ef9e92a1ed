/*
 * Deserializes the body of a validated REST result into one relational server configuration DTO.
 * Validation runs first, and the body is read only when it passes. Json.NET then maps the string
 * content, and any exception from the read or the mapping is rethrown as ResponseParseException
 * with the original inside.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Discovery;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoRelationalServerInfoResponseParser : IResponseParser<RelationalServerConfigDto>
    {
        private readonly ILogger _logger;

        public SoltaRoRelationalServerInfoResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<RelationalServerConfigDto> ParseResponse(IRESTTaskResult result)
        {
            // In RESTTaskResultBase this is false for a non-success status, a stored exception or
            // a missing response message.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Relational server json response.");

                    var relationalServerInfo = JsonConvert.DeserializeObject<RelationalServerConfigDto>(await result.ResponseMessage.Content.ReadAsStringAsync()
                                                                                                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Relational server json response complete.");

                    return relationalServerInfo;
                }
                catch (Exception exception)
                {
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            // No inner exception is attached here. On RESTTaskResultBase, details of the failure
            // are in ResponseErrorMessage and ResponseException.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
