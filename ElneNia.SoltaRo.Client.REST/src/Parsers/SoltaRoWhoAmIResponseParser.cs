using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Response parser to package the response from the server into a
    /// user name that SoltaRo WhoAmI returns.
    /// </summary>
    public class SoltaRoWhoAmIResponseParser : IResponseParser<string>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private SoltaRoWhoAmIResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public SoltaRoWhoAmIResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the user name contained
        /// in the serialized response.  This method will automatically validate the
        /// response message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The string that was returned</returns>
        public async Task<string> ParseResponse(IRESTTaskResult result)
        {
            // A false result skips the read and ends in the ResponseParseException below. An
            // exception thrown by validation itself propagates unwrapped.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo WhoAmI response.");
                    // The body is returned as raw text with no JSON parsing, so any quotes or
                    // whitespace the server sends stay in the string.
                    var userName = await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.LogDebug("Parsing SoltaRo WhoAmI response complete.");

                    return userName;
                }
                catch (Exception e)
                {
                    // Only failures while reading the body can land here.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
