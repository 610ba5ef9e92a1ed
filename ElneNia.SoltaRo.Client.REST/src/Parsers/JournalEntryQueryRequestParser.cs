using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Request parser to package the response from the server into a SoltaRo 
    /// journal entry query request data transfer object.
    /// </summary>
    public class JournalEntryQueryRequestParser : IRequestParser<JournalEntryQueryDto, StringContent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntryQueryRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serializes the <see cref="JournalEntryQueryDto"/> into a serialized string
        /// to send to the API via a POST querying journal entries.
        /// </summary>
        /// <param name="request">The journal entry query Dto that contains the data to send
        /// to the API.</param>
        /// <returns>A string content object containing the serialized version of the
        /// passed journal entry query Dto.</returns>
        public StringContent PackageRequest(JournalEntryQueryDto request)
        {
            // Serialization failures become RequestPackagingException, with the cause kept as the
            // inner exception.
            try
            {
                _logger.LogDebug("Serializing SoltaRo journal entry query request to json string content.");
                // The query goes out as a single JSON object. A null query becomes the literal
                // "null".
                var serializedRequest = JsonConvert.SerializeObject(request);
                _logger.LogDebug("Serializing SoltaRo journal entry query request complete.");

                // The JSON text is sent as is. This parser sets no content type.
                return new StringContent(serializedRequest);
            }
            catch (Exception e)
            {
                throw new RequestPackagingException(
                    "An error occurred while attempting to serialize the request.", e);
            }
        }
    }
}
