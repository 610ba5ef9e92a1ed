/*
 * Reads a validated REST result and deserializes its body into one entry-group DTO. It is the
 * single-object counterpart of the list parser for the same DTO, with the same validation and
 * exception wrapping.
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
    public class SoltaRoCubeGroupResponseParser : IResponseParser<EntryGroupDto>
    {
        private readonly ILogger _logger;
        
        private SoltaRoCubeGroupResponseParser() { }
        public SoltaRoCubeGroupResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<EntryGroupDto> ParseResponse(IRESTTaskResult result)
        {
            // When validation fails, nothing is read and control goes straight to the final throw.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cube group json response.");

                    // An empty JSON object {} yields a DTO whose members keep their default
                    // values.
                    var cubeGroup = JsonConvert.DeserializeObject<EntryGroupDto>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cube group json response complete.");

                    return cubeGroup;
                }
                catch (Exception exception)
                {
                    // The original read or Json.NET error is kept as the inner exception.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
