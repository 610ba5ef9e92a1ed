/*
 * Serializes an entry-group DTO to JSON and wraps it in StringContent for an HTTP request body.
 * Serializer exceptions become RequestPackagingException with the original as inner exception.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoCubeGroupRequestParser : IRequestParser<EntryGroupDto, StringContent>
    {
        private readonly ILogger _logger;

        public SoltaRoCubeGroupRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        public StringContent PackageRequest(EntryGroupDto request)
        {
            try
            {
                _logger.LogDebug("Serializing SoltaRo Cube entry group request to json string content.");

                // A null request serializes to the text null rather than throwing.
                var stringContent = JsonConvert.SerializeObject(request);
                
                _logger.LogDebug("Serializing SoltaRo Cube entry group request complete.");

                // This StringContent constructor uses UTF-8 and a text/plain media type, so no
                // application/json type is set here.
                return new StringContent(stringContent);
            }
            catch (Exception exception)
            {
                throw new RequestPackagingException("An error occurred while attempting to serialize the response.", exception);
            }
        }
    }
}
