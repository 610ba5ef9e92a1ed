/*
 * Converts an entry-suffix DTO to JSON text and wraps it as StringContent for an HTTP request
 * body. Exceptions from Json.NET are wrapped in RequestPackagingException, so callers handle one
 * type for packaging failures.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoCubeSuffixRequestParser : IRequestParser<EntrySuffixDto, StringContent>
    {
        private readonly ILogger _logger;

        public SoltaRoCubeSuffixRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        public StringContent PackageRequest(EntrySuffixDto request)
        {
            try
            {
                _logger.LogDebug("Serializing SoltaRo Cube entry suffix request to json string content.");

                var stringContent = JsonConvert.SerializeObject(request);
                
                _logger.LogDebug("Serializing SoltaRo Cube entry suffix request complete.");

                // The content is encoded as UTF-8 with a text/plain media type, the defaults for
                // this StringContent constructor.
                return new StringContent(stringContent);
            }
            catch (Exception exception)
            {
                // The serializer's exception is preserved as the inner exception.
                throw new RequestPackagingException("An error occurred while attempting to serialize the response.", exception);
            }
        }
    }
}
