/*
 * Deserializes the body of a validated REST result into a single cube DTO. Validation gates the
 * body read and Json.NET does the mapping. Every failure after validation is wrapped in
 * ResponseParseException.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoCubeResponseParser : IResponseParser<SoltaRoCubeDto>
    {
        private readonly ILogger _logger;
        
        private SoltaRoCubeResponseParser() { }
        public SoltaRoCubeResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<SoltaRoCubeDto> ParseResponse(IRESTTaskResult result)
        {
            // The same result object can pass through this parser more than once. With
            // RESTTaskResultBase the status check itself runs only on the first call.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cube json response.");

                    // A body holding the JSON literal null returns null instead of a DTO.
                    var cube = JsonConvert.DeserializeObject<SoltaRoCubeDto>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cube json response complete.");

                    return cube;
                }
                catch (Exception exception)
                {
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
