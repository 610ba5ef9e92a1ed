/*
 * Packages a cube DTO as JSON inside StringContent for an outgoing HTTP request, logging before
 * and after serialization. Serializer failures become RequestPackagingException carrying the
 * original error.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Framework.Data.Configuration;

namespace ElneNia.SoltaRo.Client.REST.Parsers
{
    public class SoltaRoCubeRequestParser : IRequestParser<SoltaRoCubeDto, StringContent>
    {
        private readonly ILogger _logger;

        public SoltaRoCubeRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        public StringContent PackageRequest(SoltaRoCubeDto request)
        {
            try
            {
                _logger.LogDebug("Serializing SoltaRo Cube request to json string content.");

                // Serialization runs synchronously, and nothing here touches the network.
                var stringContent = JsonConvert.SerializeObject(request);
                
                _logger.LogDebug("Serializing SoltaRo Cube request complete.");

                // Each call returns a new disposable content object, which belongs to the caller.
                return new StringContent(stringContent);
            }
            catch (Exception exception)
            {
                throw new RequestPackagingException("An error occurred while attempting to serialize the response.", exception);
            }
        }
    }
}
