/*
 * Returns the raw body text of a validated REST result without any JSON parsing, so whatever the
 * server sends, including an empty string, comes back as is. Failed validation and read errors
 * both become ResponseParseException.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoPingResponseParser : IResponseParser<string>
    {
        private readonly ILogger _logger;
        
        private SoltaRoPingResponseParser() { }
        public SoltaRoPingResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<string> ParseResponse(IRESTTaskResult result)
        {
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo Ping response.");

                    // No deserializer is involved, so quotes or whitespace in the body stay in the
                    // returned string.
                    var pong = await result.ResponseMessage.Content.ReadAsStringAsync()
                            .ConfigureAwait(false);

                    _logger.LogDebug("Parsing SoltaRo Ping response complete.");

                    return pong;
                }
                catch (Exception exception)
                {
                    // Only the body read can fail inside this try, so the inner exception is a
                    // read or null-reference error.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", exception);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
