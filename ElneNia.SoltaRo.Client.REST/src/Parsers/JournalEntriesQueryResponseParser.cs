using System;
using System.Collections.Generic;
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
    public class JournalEntriesQueryResponseParser : IResponseParser<List<JournalEntryDto>>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private JournalEntriesQueryResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntriesQueryResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the <see cref="JournalEntryDto"/>
        /// contained in the serialized response.  This method will automatically validate the response
        /// message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>A list of <see cref="JournalEntryDto"/> returned from the call</returns>
        public async Task<List<JournalEntryDto>> ParseResponse(IRESTTaskResult result)
        {
            // Exceptions thrown by validation propagate unwrapped. Only a false result leads to
            // the ResponseParseException at the end.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo journal entries json response.");
                    // A JSON array is expected. An empty body gives null, not an empty list, so
                    // callers must handle null.
                    var responses = JsonConvert.DeserializeObject<List<JournalEntryDto>>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo journal entries json response complete.");

                    return responses;
                }
                catch (Exception e)
                {
                    // Read failures and JSON that does not match the list shape are both wrapped
                    // here.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            // Reached only when validation returned false.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
