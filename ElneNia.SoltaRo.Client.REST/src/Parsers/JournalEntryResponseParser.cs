using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.REST.Tasks;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Response parser to package the response from the server into a
    /// SoltaRo journal entry data transfer object.
    /// </summary>
    public class JournalEntryResponseParser : IResponseParser<JournalEntryDto>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private JournalEntryResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntryResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the <see cref="JournalEntryDto"/>
        /// contained in the serialized response.  This method will automatically validate the response
        /// message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The <see cref="JournalEntryDto"/> returned from the call</returns>
        public async Task<JournalEntryDto> ParseResponse(IRESTTaskResult result)
        {
            // Exceptions thrown by validation propagate unwrapped. A false result leads to the
            // ResponseParseException at the end.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo journal entry json response.");
                    // A single JSON object is expected. An array here fails and is wrapped below,
                    // and an empty body yields null.
                    var responses = JsonConvert.DeserializeObject<JournalEntryDto>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo journal entry json response complete.");

                    return responses;
                }
                catch (Exception e)
                {
                    // Read and deserialization failures are wrapped here.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            // Reached only when validation returned false.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
