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
    /// journal entries update request data transfer object.
    /// </summary>
    public class JournalEntriesUpdateRequestParser : IRequestParser<JournalEntriesUpdateRequestDto, StringContent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntriesUpdateRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serializes the <see cref="JournalEntriesUpdateRequestDto"/> into a serialized string
        /// to send to the API via a POST or PUT to add or update journals.
        /// </summary>
        /// <param name="request">The journal Dto that contains the data to send to the
        /// API.</param>
        /// <returns>A string content object containing the serialized version of the
        /// passed journal Dto.</returns>
        public StringContent PackageRequest(JournalEntriesUpdateRequestDto request)
        {
            // Serialization failures become RequestPackagingException, with the cause as the inner
            // exception.
            try
            {
                _logger.LogDebug("Serializing SoltaRo journal entries update request to json string content.");
                // The whole update request goes out as one JSON object. A null request becomes the
                // literal "null".
                var serializedRequest = JsonConvert.SerializeObject(request);
                _logger.LogDebug("Serializing SoltaRo journal entries update request complete.");

                // The JSON text is sent unchanged. This parser sets no content type.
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
