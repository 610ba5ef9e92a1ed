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
    /// Response parser to package the response from the server for returning
    /// a list of descriptors for supported <see cref="JournalEntryDto"/> entries
    /// within SoltaRo.
    /// </summary>
    public class JournalEntryDescriptorsQueryResponseParser : IResponseParser<List<JournalEntryDescriptorDto>>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// With this hidden, construction must go through the constructor that takes a logger.
        /// </summary>
        private JournalEntryDescriptorsQueryResponseParser() { }

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntryDescriptorsQueryResponseParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Deserializes the result from the task result and returns list of
        /// <see cref="JournalEntryDescriptorDto"/> contained
        /// in the serialized response.  This method will automatically validate the response
        /// message (throws an exception if the response is not valid).
        /// </summary>
        /// <param name="result">The result fo the task that contains the response to parse.</param>
        /// <returns>The list of <see cref="JournalEntryDescriptorDto"/> returned from the call</returns>
        public async Task<List<JournalEntryDescriptorDto>> ParseResponse(IRESTTaskResult result)
        {
            // Exceptions thrown by validation propagate unwrapped. A false result leads to the
            // ResponseParseException at the end.
            var isValidResponse = await result.ValidateResult();
            if (isValidResponse)
            {
                try
                {
                    _logger.LogDebug("Parsing SoltaRo journal entry descriptors json response.");
                    // The body must be a JSON array of descriptors. An empty body yields null, not
                    // an empty list.
                    var responses = JsonConvert.DeserializeObject<List<JournalEntryDescriptorDto>>(
                        await result.ResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false));
                    _logger.LogDebug("Parsing SoltaRo journal entry descriptors json response complete.");

                    return responses;
                }
                catch (Exception e)
                {
                    // Read failures and JSON that does not match the expected shape are both
                    // wrapped here.
                    throw new ResponseParseException("An error occurred while attempting to parse the response.", e);
                }
            }

            // Reached only when validation returned false.
            throw new ResponseParseException("The response failed validation and could not be parsed.");
        }
    }
}
