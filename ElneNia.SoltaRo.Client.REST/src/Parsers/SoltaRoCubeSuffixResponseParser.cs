/*
 * Deserializes the body of a validated REST result into one entry-suffix DTO, the single-item
 * counterpart of the suffix list parser. A validation failure throws before the body is read. Read
 * or JSON errors are wrapped in ResponseParseException.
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
    public class SoltaRoCubeSuffixResponseParser : IResponseParser<EntrySuffixDto>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Private, so code outside the class must supply a logger.
        /// </summary>
        private SoltaRoCubeSuffixResponseParser() { }
        public SoltaRoCubeSuffixResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<EntrySuffixDto> ParseResponse(IRESTTaskResult result)
        {
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Cube suffix json response.");

                    // ConfigureAwait(false) lets the code after the body read continue without the
                    // caller's synchronization context.
                    var cubeSuffix = JsonConvert.DeserializeObject<EntrySuffixDto>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo Cube suffix json response complete.");

                    return cubeSuffix;
                }
                catch (Exception exception)
                {
                    // The inner exception keeps the underlying read or JSON error.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
