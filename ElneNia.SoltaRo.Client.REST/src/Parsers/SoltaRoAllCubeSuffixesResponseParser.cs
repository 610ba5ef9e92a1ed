/*
 * Reads a validated REST result's body and deserializes it as a JSON array of entry-suffix DTOs.
 * The method either returns a list, possibly null, or throws ResponseParseException. When reading
 * or deserializing failed, that exception carries the original one as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoAllCubeSuffixesResponseParser : IResponseParser<List<EntrySuffixDto>>
    {
        private readonly ILogger _logger;
        
        /// <summary>
        /// Because this constructor is private, outside code must use the one that takes a logger.
        /// </summary>
        private SoltaRoAllCubeSuffixesResponseParser() { }
        public SoltaRoAllCubeSuffixesResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<List<EntrySuffixDto>> ParseResponse(IRESTTaskResult result)
        {
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cube Entry Suffixes json response.");

                    // An empty JSON array yields an empty list.
                    var allSuffixes = JsonConvert.DeserializeObject<List<EntrySuffixDto>>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cube Entry Suffixes json response complete.");

                    return allSuffixes;
                }
                catch (Exception exception)
                {
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            // Reached only when ValidateResult returned false, so no inner exception is attached
            // here.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
