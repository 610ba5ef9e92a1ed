using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Security;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    /// <summary>
    /// Request parser to package the response from the server into a
    /// SoltaRo user data transfer object.
    /// </summary>
    public class SoltaRoUserRequestParser : IRequestParser<SoltaRoUserDto, StringContent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for the parser.
        /// </summary>
        /// <param name="logger">Logger to use in the parser to log message as the parsing executes.</param>
        public SoltaRoUserRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Serializes the <see cref="SoltaRoUserDto"/> into a serialized string
        /// to send to the API via a POST or PUT to add or update a user, respectively.
        /// </summary>
        /// <param name="request">The user Dto that contains the data to send to the
        /// API.</param>
        /// <returns>A string content object containing the serialized version of the
        /// passed user Dto.</returns>
        public StringContent PackageRequest(SoltaRoUserDto request)
        {
            // Any failure while serializing surfaces as a RequestPackagingException, with the
            // original exception kept as its inner exception.
            try
            {
                _logger.LogDebug("Serializing SoltaRo User request to json string content.");
                // A null request serializes to the JSON literal "null" rather than throwing, so a
                // null user still produces a body.
                var serializedRequest = JsonConvert.SerializeObject(request);
                _logger.LogDebug("Serializing SoltaRo User request complete.");

                // The body is the JSON text as it stands. This parser sets no content type, so the
                // caller sees only what StringContent gives by default.
                return new StringContent(serializedRequest);
            }
            catch (Exception e)
            {
                throw new RequestPackagingException(
                    "An error occurred while attempting to serialize the response.", e);
            }
        }
    }
}
