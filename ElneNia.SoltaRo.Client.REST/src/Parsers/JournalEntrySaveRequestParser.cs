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
    /// journal entry save request data transfer object.
    /// </summary>
    public class JournalEntrySaveRequestParser : IRequestParser<JournalEntryDto, StringContent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public JournalEntrySaveRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serializes the <see cref="JournalEntryDto"/> into a serialized string
        /// to send to the API via a POST to store as a journal messages.
        /// </summary>
        /// <param name="request">The journal entry save request Dto that contains the data to send
        /// to the API.</param>
        /// <returns>A string content object containing the serialized version of the
        /// passed journal entry save request Dto.</returns>
        public StringContent PackageRequest(JournalEntryDto request)
        {
            // Serialization failures become RequestPackagingException, with the cause kept as the
            // inner exception.
            try
            {
                _logger.LogDebug("Serializing SoltaRo journal entry save request to json string content.");
                // The same entry type that the response parsers read is written here. A null entry
                // becomes the literal "null".
                var serializedRequest = JsonConvert.SerializeObject(request);
                _logger.LogDebug("Serializing SoltaRo journal entry save request complete.");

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
