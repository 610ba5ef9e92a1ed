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
    /// Response parser to package the response from the server into a list of
    /// SoltaRo journal entry update data transfer objects.
    /// </summary>
    public class JournalEntriesUpdateResponseParser : IResponseParser<List<JournalEntryUpdateResultDto>>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private JournalEntriesUpdateResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntriesUpdateResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns the 
        /// list of<see cref="JournalEntryUpdateResultDto"/> contained in
        /// the serialized response.  This method will automatically validate
        /// the response message (throws an exception if an entry is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The list of <see cref="JournalEntryUpdateResultDto"/> returned from the call</returns>
        public async Task<List<JournalEntryUpdateResultDto>> ParseResponse(IRESTTaskResult result)
        {
            // This validates the response as a whole, not each entry. Exceptions from validation
            // are not wrapped.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo journal entries update json response.");
                    // One result object per array element. An empty body yields null rather than
                    // an empty list.
                    var responses = JsonConvert.DeserializeObject<List<JournalEntryUpdateResultDto>>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo journal entries update json response complete.");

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
