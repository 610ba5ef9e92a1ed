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
    /// SoltaRo user data transfer object.
    /// </summary>
    public class SoltaRoUserResponseParser : IResponseParser<SoltaRoUserDto>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, an instance can only be built through the constructor that takes a
        /// logger.
        /// </summary>
        private SoltaRoUserResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public SoltaRoUserResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the <see cref="SoltaRoUserDto"/>
        /// contained in the serialized response.  This method will automatically validate the response
        /// message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The <see cref="SoltaRoUserDto"/> that was returned</returns>
        public async Task<SoltaRoUserDto> ParseResponse(IRESTTaskResult result)
        {
            // Validation runs outside the try block. Anything it throws reaches the caller as is,
            // not wrapped in a ResponseParseException.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo User json response.");
                    // An empty body or the literal "null" deserializes to null, so the caller may
                    // receive a null user without any exception.
                    var user = JsonConvert.DeserializeObject<SoltaRoUserDto>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo User json response complete.");

                    return user;
                }
                catch (Exception e)
                {
                    // Malformed JSON and failures while reading the body are both wrapped here.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            // Reached only when validation returned false. No inner exception is attached because
            // nothing was thrown.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
