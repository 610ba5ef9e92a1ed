/*
 * Deserializes a validated REST result into a single application-server configuration DTO. It has
 * only the logger-taking constructor. It follows the same validate, read and deserialize sequence
 * as the list parsers, throwing ResponseParseException on any failure.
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
    public class SoltaRoAppServerInfoResponseParser : IResponseParser<AppServerConfigDto>
    {
        private readonly ILogger _logger;

        public SoltaRoAppServerInfoResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<AppServerConfigDto> ParseResponse(IRESTTaskResult result)
        {
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo app server json response.");

                    // The body must be a JSON object. A JSON array makes Json.NET throw, and that
                    // error ends up inside a ResponseParseException.
                    var appServerConfig = JsonConvert.DeserializeObject<AppServerConfigDto>(await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false));

                    _logger.LogDebug("Parsing SoltaRo app server json response complete.");

                    return appServerConfig;
                }
                catch (Exception exception)
                {
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            // Thrown after validation returns false, so in that case the body is never read.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
